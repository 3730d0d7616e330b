namespace Ixtetor.Galralin.Batching.GlobalFeatures;

/// <summary>
/// While enabled, a batch keeps the schedule time given on update.
/// </summary>
public class EntityBatchSchedulingFeature
{
}
