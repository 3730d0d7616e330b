// Stand-in for the Galralin framework, which no registry serves.
using System;
using System.Collections.Concurrent;

namespace Ixtetor.Galralin.GlobalFeatures;

/// <summary>
/// Process-wide feature switches; the host enables a feature before it starts the application.
/// </summary>
public class GlobalFeatureManager
{
    public static GlobalFeatureManager Instance { get; } = new GlobalFeatureManager();

    private readonly ConcurrentDictionary<Type, bool> _enabledFeatures = new ConcurrentDictionary<Type, bool>();

    public bool IsEnabled<TFeature>()
    {
        return _enabledFeatures.ContainsKey(typeof(TFeature));
    }

    public void Enable<TFeature>()
    {
        _enabledFeatures[typeof(TFeature)] = true;
    }

    public void Disable<TFeature>()
    {
        _enabledFeatures.TryRemove(typeof(TFeature), out _);
    }
}
