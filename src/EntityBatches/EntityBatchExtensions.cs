namespace Ixtetor.Galralin.Batching.EntityBatches;

public static class EntityBatchExtensions
{

    public static bool IsInvalid(this IEntityBatchRow row)
    {
        // The row status is compared with a single combined value of these five flags using
        // equality, not a per-flag test.
        return row.Status == (EntityBatchRowStatus.Canceled | EntityBatchRowStatus.Error | EntityBatchRowStatus.FinishError | EntityBatchRowStatus.Interrupted | EntityBatchRowStatus.Ignored);
    }

}
