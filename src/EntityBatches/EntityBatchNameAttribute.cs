/*
 * Marks a class with the entity name its batch creates; the constructor passes the name through
 * Check.NotNullOrWhiteSpace, and GetNameOrNull reads it from a type, inherited attributes
 * included, or gives null.
 */
using System;
using System.Linq;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>
/// Names the entity that a batch creates.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class EntityBatchNameAttribute : Attribute
{
    public string Name { get; }

    public EntityBatchNameAttribute(string name)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name));
    }

    public static string GetNameOrNull(Type type)
    {
        return (type.GetCustomAttributes(typeof(EntityBatchNameAttribute), true).FirstOrDefault() as EntityBatchNameAttribute)?.Name;
    }
}
