/*
 * Predicates over row stats that the workflow uses as guards on Complete; each one returns false
 * for null stats.
 */
namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>
///     Processed = Total - Unspecified - Approved - InProgress - Queued
/// </summary>
public static class EntityBatchRowStatsExtensions
{
    public static bool IsCompleted(this EntityBatchRowStats stats)
    {
        return stats != null && stats.Processed == stats.Total;
    }

    public static bool IsAllSuccess(this EntityBatchRowStats stats)
    {
        return stats != null && stats.Succeed == stats.Total;
    }

    public static bool IsAllFailed(this EntityBatchRowStats stats)
    {
        return stats != null && stats.Failed == stats.Total;
    }

    public static bool IsPartiallySuccess(this EntityBatchRowStats stats)
    {
        // Example: Total 10, Succeed 7, Failed 3 with nothing pending gives true. With Total 0 and
        // every counter at 0, both IsAllSuccess and IsAllFailed hold, so this returns false.
        return stats != null && stats.IsCompleted() && !stats.IsAllSuccess() && !stats.IsAllFailed();
    }
}
