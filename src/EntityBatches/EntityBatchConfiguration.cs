using JetBrains.Annotations;
using System;
using System.Linq;
using Ixtetor.Galralin.Localization;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>
/// Derives row type, entity type and names from a processor type; the row type must be known before
/// the name and display name.
/// </summary>
public class EntityBatchConfiguration
{
    private ILocalizableString _displayName;

    /// <summary>
    /// The name of the current entity batch.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// EntityBatchAttribute applied to row type.
    /// </summary>
    [CanBeNull]
    public EntityBatchAttribute EntityBatchAttribute { get; }

    /// <summary>
    /// The type name of the row.
    /// </summary>
    [NotNull]
    public string RowTypeName { get; }
    
    /// <summary>
    /// The type of the row.
    /// </summary>
    [NotNull]
    public Type RowType { get; }

    /// <summary>
    /// The type of the entity batch processor.
    /// </summary>
    [NotNull]
    public Type ProcessorType { get; }
    
    /// <summary>
    /// The real type of the entity.
    /// </summary>
    [NotNull]
    public Type EntityType { get; }

    /// <summary>
    /// The name of the entity.
    /// </summary>
    [NotNull]
    public string EntityName { get; }

    /// <summary>
    /// A localizable string which indicates the name of the entity batch.
    /// </summary>
    public ILocalizableString DisplayName
    {
        get { return _displayName; }
        set { _displayName = Check.NotNull(value, nameof(value)); }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EntityBatchConfiguration"/> class.
    /// </summary>
    /// <param name="processorType">The type of the entity batch processor.</param>
    /// <param name="displayName">A localizable string which indicates the name of the entity batch.</param>
    public EntityBatchConfiguration(Type processorType, ILocalizableString displayName = null)
    {
        // The helper reads the row and entity type arguments from the processor type; a type that
        // isn't a processor fails here.
        var (rowType, entityType) = EntityBatchRowHelper.GetProcessorRowTypeAndEntity(processorType);

        EntityBatchAttribute = EntityBatchAttribute.GetOrNull(rowType);
        RowType = rowType;
        Name = GetEntityBatchName();
        DisplayName = displayName ?? GetDisplayName(EntityBatchAttribute, Name);
        ProcessorType = processorType;
        EntityType = entityType;
        RowTypeName = RowType.FullName;
        // Falls back to the batch name when the entity type has no name attribute, so both lookups
        // can return the same key.
        EntityName = EntityBatchNameAttribute.GetNameOrNull(entityType) ?? Name;
    }

    private string GetEntityBatchName()
    {
        // The attribute's Name overrides; otherwise the "BatchRow" suffix is dropped, e.g.
        // "CustomerBatchRow" gives "Customer".
        return EntityBatchAttribute?.Name ?? RowType.Name.RemovePostFix("BatchRow");
    }

    private static string GetEntityBatchName(Type rowType)
    {
        if (rowType.GetCustomAttributes(typeof(EntityBatchAttribute), true).FirstOrDefault() is EntityBatchAttribute entityBatchAttribute &&
            entityBatchAttribute.Name != null)
        {
            return entityBatchAttribute.Name;
        }

        return rowType.Name.RemovePostFix("BatchRow");
    }

    private static ILocalizableString GetDisplayName(
        EntityBatchAttribute entityBatchAttribute,
        string entityBatchName)
    {
        // With neither a display name nor a resource, the batch name is shown unlocalized.
        if (entityBatchAttribute?.DisplayName == null &&
            entityBatchAttribute?.DisplayNameResource == null)
        {
            return new FixedLocalizableString(entityBatchName);
        }

        var name = entityBatchAttribute?.DisplayName ?? entityBatchName;

        if (entityBatchAttribute?.DisplayNameResource == null)
        {
            return new FixedLocalizableString(name);
        }

        // Only with a resource is the string localized, keyed by the display name or, if that is
        // missing, by the batch name.
        return new LocalizableString(entityBatchAttribute?.DisplayNameResource!, name);
    }
}
