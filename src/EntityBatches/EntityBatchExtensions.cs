namespace Ixtetor.Galralin.Batching.EntityBatches;

public static class EntityBatchExtensions
{

    public static bool IsInvalid(this IEntityBatchRow row)
    {
        // True when the row status carries any of these five flags.
        return (row.Status & (EntityBatchRowStatus.Canceled | EntityBatchRowStatus.Error | EntityBatchRowStatus.FinishError | EntityBatchRowStatus.Interrupted | EntityBatchRowStatus.Ignored)) != 0;
    }

}
