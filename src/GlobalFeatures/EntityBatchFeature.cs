namespace Ixtetor.Galralin.Batching.GlobalFeatures;

/// <summary>
/// While enabled, the module starts its background workers.
/// </summary>
public class EntityBatchFeature
{
}
