using System;
using System.Linq;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>
/// Names a row type's batch and its display name.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class EntityBatchAttribute : Attribute
{
    public string Name { get; set; }

    public string DisplayName { get; set; }

    public Type DisplayNameResource { get; set; }

    public static EntityBatchAttribute GetOrNull(Type type)
    {
        return type.GetCustomAttributes(typeof(EntityBatchAttribute), true).FirstOrDefault() as EntityBatchAttribute;
    }
}
