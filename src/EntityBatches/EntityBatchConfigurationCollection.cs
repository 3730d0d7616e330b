using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>
/// Indexes each configuration four ways; every Add writes all four, so they stay in step unless
/// keys collide.
/// </summary>
public class EntityBatchConfigurationCollection
{
    private readonly Dictionary<string, EntityBatchConfiguration> _entityConfigurationsByName;
    private readonly Dictionary<string, EntityBatchConfiguration> _entityConfigurationsByEntityName;
    private readonly Dictionary<string, EntityBatchConfiguration> _entityConfigurationsByRowTypeName;
    private readonly Dictionary<Type, EntityBatchConfiguration> _entityConfigurationsByRowType;

    /// <summary>
    /// Initializes a new instance of the <see cref="EntityBatchConfigurationCollection"/> class.
    /// </summary>
    public EntityBatchConfigurationCollection()
    {
        _entityConfigurationsByName = new Dictionary<string, EntityBatchConfiguration>();
        _entityConfigurationsByEntityName = new Dictionary<string, EntityBatchConfiguration>();
        _entityConfigurationsByRowTypeName = new Dictionary<string, EntityBatchConfiguration>();
        _entityConfigurationsByRowType = new Dictionary<Type, EntityBatchConfiguration>();
    }

    /// <summary>
    /// Gets an <see cref="EntityBatchConfiguration"/> for a given row type.
    /// </summary>
    /// <typeparam name="TRow">The row type of the entity batch.</typeparam>
    /// <returns>The configuration object.</returns>
    /// <exception cref="GalralinException">Thrown when no configuration is defined for the given type.</exception>
    public EntityBatchConfiguration Get<TRow>()
    {
        return Get(typeof(TRow));
    }

    /// <summary>
    /// Finds an <see cref="EntityBatchConfiguration"/> for a given row type.
    /// </summary>
    /// <typeparam name="TRow">The row type of the entity batch.</typeparam>
    /// <returns>The configuration object or null.</returns>
    public EntityBatchConfiguration Find<TRow>()
    {
        return Find(typeof(TRow));
    }

    /// <summary>
    /// Gets an <see cref="EntityBatchConfiguration"/> by row type.
    /// </summary>
    /// <param name="rowType">Row type.</param>
    /// <returns>The configuration object.</returns>
    /// <exception cref="GalralinException">Thrown when no configuration is defined for the given type.</exception>
    public EntityBatchConfiguration Get(Type rowType)
    {
        var configuration = Find(rowType);
        if (configuration == null)
        {
            throw new GalralinException("Undefined entity batch for the processor row type: " + rowType.AssemblyQualifiedName);
        }

        return configuration;
    }

    /// <summary>
    /// Gets an <see cref="EntityBatchConfiguration"/> by entity batch name.
    /// </summary>
    /// <param name="name">The name of the entity batch to find.</param>
    /// <returns>The configuration object.</returns>
    /// <exception cref="GalralinException">Thrown when no configuration is defined for the given name.</exception>
    public EntityBatchConfiguration Get(string name)
    {
        var configuration = Find(name);
        if (configuration == null)
        {
            throw new GalralinException("Undefined entity batch for the processor name: " + name);
        }

        return configuration;
    }

    /// <summary>
    /// Gets an <see cref="EntityBatchConfiguration"/> by entity name.
    /// </summary>
    /// <param name="name">The name of the entity to find.</param>
    /// <returns>The <see cref="EntityBatchConfiguration" />.</returns>
    /// <exception cref="GalralinException">Thrown when no configuration is defined for the given entity name.</exception>
    public EntityBatchConfiguration GetByEntity(string name)
    {
        var configuration = FindByEntity(name);
        if (configuration == null)
        {
            throw new GalralinException("Undefined entity batch for the processor entity name: " + name);
        }

        return configuration;
    }

    /// <summary>
    /// Finds an <see cref="EntityBatchConfiguration"/> by row type.
    /// </summary>
    /// <param name="rowType">Row type.</param>
    /// <returns>The configuration object, returns null if not found.</returns>
    public EntityBatchConfiguration Find(Type rowType)
    {
        return _entityConfigurationsByRowType.GetOrDefault(rowType);
    }

    /// <summary>
    /// Finds an <see cref="EntityBatchConfiguration"/> by row type name, entity name or entity batch name.
    /// </summary>
    /// <param name="name">The name to find.</param>
    /// <returns>The configuration object, returns null if not found.</returns>
    public EntityBatchConfiguration Find(string name)
    {
        // Lookup order is row type name, then entity name, then batch name, so when names overlap
        // across configurations the row type name wins.
        if (_entityConfigurationsByRowTypeName.TryGetValue(name, out var configByRowTypeName))
        {
            return configByRowTypeName;
        }
        
        if (_entityConfigurationsByEntityName.TryGetValue(name, out var configByEntityName))
        {
            return configByEntityName;
        }
        
        return _entityConfigurationsByName.GetOrDefault(name);
    }

    /// <summary>
    /// Finds an <see cref="EntityBatchConfiguration"/> by entity name.
    /// </summary>
    /// <param name="name">The name of the entity to find.</param>
    /// <returns>The <see cref="EntityBatchConfiguration"/>, returns null if not found.</returns>
    public EntityBatchConfiguration FindByEntity(string name)
    {
        return _entityConfigurationsByEntityName.GetOrDefault(name);
    }

    /// <summary>
    /// Gets all the defined <see cref="EntityBatchConfiguration"/>s.
    /// </summary>
    /// <returns>List of the <see cref="EntityBatchConfiguration"/> objects.</returns>
    public IReadOnlyList<EntityBatchConfiguration> GetAll()
    {
        // Lists one entry per row type, so a configuration replaced under one key but still held
        // under another is only listed if its row type entry survived.
        return _entityConfigurationsByRowType.Values.ToImmutableList();
    }

    public void Add<TProcessor>()
    {
        Add(typeof(TProcessor));
    }

    public void Add(Type processorType)
    {
        Add(new EntityBatchConfiguration(processorType));
    }

    /// <summary>
    /// Adding again with the same key overwrites silently; last added wins, and the replaced
    /// configuration may remain reachable through its other keys.
    /// </summary>
    public void Add(EntityBatchConfiguration processorConfiguration)
    {
        _entityConfigurationsByName[processorConfiguration.Name] = processorConfiguration;
        _entityConfigurationsByEntityName[processorConfiguration.EntityName] = processorConfiguration;
        _entityConfigurationsByRowType[processorConfiguration.RowType] = processorConfiguration;
        _entityConfigurationsByRowTypeName[processorConfiguration.RowTypeName] = processorConfiguration;
    }
}
