// Stand-in persistence: the product rows on the framework stand-in's in-memory store. The using
// application provides its row repository; this is the example's.
using System.Linq.Dynamic.Core;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.Batching.Example.Products;

/// <summary>
/// Rows go Created, Approved, Queued, Processing, then ProcessingSucceededCreated or
/// ProcessingFailed; each change is saved through UpdateAsync so that its event is sent.
/// </summary>
public class ProductBatchRowRepository : InMemoryRepository<ProductBatchRow, Guid>, IEntityBatchRowRepository<ProductBatchRow>, ITransientDependency
{
    /// <summary>
    /// Approved, Queued and Processing as one mask, so a single (status &amp; UnfinishedStatuses)
    /// != 0 test covers all three; Created is zero and no mask can match it, which is why
    /// CancelAsync tests it apart.
    /// </summary>
    private const EntityBatchRowStatus UnfinishedStatuses =
        EntityBatchRowStatus.Approved | EntityBatchRowStatus.Queued | EntityBatchRowStatus.Processing;

    /// <summary>
    /// Removes every row of the batch in one pass under a lock on the store's list and returns how
    /// many went; it bypasses UpdateAsync, so no per-row change is saved through it.
    /// </summary>
    public virtual Task<long> DeleteAsync(Guid entityBatchId, CancellationToken cancellationToken = default)
    {
        var entities = Entities;
        lock (entities)
        {
            return Task.FromResult((long)entities.RemoveAll(x => x.EntityBatchId == entityBatchId));
        }
    }

    /// <summary>
    /// Only Created rows become Approved; the result is the number moved, zero when none are
    /// Created.
    /// </summary>
    public virtual Task<long> ApproveAsync(Guid entityBatchId, CancellationToken cancellationToken = default)
    {
        return SetStatusAsync(entityBatchId, x => x.Status == EntityBatchRowStatus.Created, EntityBatchRowStatus.Approved);
    }

    /// <summary>
    /// Rows still Created or Approved are queued; rows already Queued or further on keep their
    /// status.
    /// </summary>
    public virtual Task<long> QueueAsync(Guid entityBatchId, CancellationToken cancellationToken = default)
    {
        return SetStatusAsync(entityBatchId,
            x => x.Status == EntityBatchRowStatus.Created || x.Status == EntityBatchRowStatus.Approved,
            EntityBatchRowStatus.Queued);
    }

    /// <summary>
    /// Cancels every row not yet finished, that is Created plus any of Approved, Queued or
    /// Processing, and saves the reason on each; finished rows such as ProcessingSucceededCreated
    /// keep their status.
    /// </summary>
    public virtual Task<long> CancelAsync(Guid entityBatchId, string reason, CancellationToken cancellationToken = default)
    {
        return SetStatusAsync(entityBatchId,
            x => x.Status == EntityBatchRowStatus.Created || (x.Status & UnfinishedStatuses) != 0,
            EntityBatchRowStatus.Canceled, reason);
    }

    /// <summary>
    /// Lists each batch id once when at least one of its rows was processed before the threshold,
    /// even if other rows of it are unprocessed. A maxResultCount of zero or less lifts the limit;
    /// with three such batches and maxResultCount 2, two ids come back in whatever order the query
    /// yields.
    /// </summary>
    public virtual Task<List<Guid>> GetCompletedEntityBatchIdsAsync(DateTime threshold, int maxResultCount, CancellationToken cancellationToken = default)
    {
        var ids = GetQueryable()
            .Where(x => x.ProcessedTime != null && x.ProcessedTime < threshold)
            .Select(x => x.EntityBatchId)
            .Distinct();
        return Task.FromResult((maxResultCount > 0 ? ids.Take(maxResultCount) : ids).ToList());
    }

    /// <summary>
    /// Only a row in Processing takes the result.
    /// </summary>
    public virtual async Task MarkAsProcessedAsync(Guid id, DateTime processedTime, bool success, string reason, string errorCode, string exceptionData, CancellationToken cancellationToken = default)
    {
        var row = await GetAsync(id, cancellationToken: cancellationToken).ConfigureAwait(false);
        // A row that left Processing meanwhile, for example cancelled or requeued, is left alone,
        // so a late result can't overwrite its status.
        if (row.Status != EntityBatchRowStatus.Processing)
        {
            return;
        }

        if (success)
        {
            row.Succeed();
        }
        else
        {
            row.Failed(reason, errorCode, exceptionData);
        }

        // ProcessedTime is what GetCompletedEntityBatchIdsAsync later compares with its threshold.
        row.ProcessedTime = processedTime;
        await UpdateAsync(row, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Claims the batch's Queued rows by moving them to Processing.
    /// </summary>
    public virtual async Task<List<ProductBatchRow>> GetForProcessingAsync(Guid entityBatchId, int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        // Skip and Take apply in the store's order before any status changes; claimed rows leave
        // Queued, so a following call with skipCount 0 sees only rows not yet claimed.
        var rows = GetQueryable()
            .Where(x => x.EntityBatchId == entityBatchId && x.Status == EntityBatchRowStatus.Queued)
            .Skip(skipCount)
            .Take(maxResultCount)
            .ToList();
        foreach (var row in rows)
        {
            // The status is set before the rows are returned, so the caller receives rows already
            // in Processing.
            row.SetStatus(EntityBatchRowStatus.Processing);
            await UpdateAsync(row, cancellationToken).ConfigureAwait(false);
        }

        return rows;
    }

    public virtual Task<EntityBatchRowStats> GetStatsAsync(Guid entityBatchId, CancellationToken cancellationToken = default)
    {
        // The batch's statuses are read once and counted in memory, so every bucket below comes
        // from the same snapshot.
        var statuses = GetQueryable().Where(x => x.EntityBatchId == entityBatchId).Select(x => x.Status).ToList();
        // Created is zero, so a bit test with it would never match; that bucket compares for
        // equality, and every other bucket counts rows sharing any bit with it. Example: statuses
        // Created, Queued and Canceled give Unspecified 1, Queued 1, Cancelled 1 and Total 3.
        // Every status falls in exactly one bucket, so for single-flag statuses the buckets add up
        // to Total.
        int Count(EntityBatchRowStatus bucket) => statuses.Count(x => bucket == EntityBatchRowStatus.Created ? x == bucket : (x & bucket) != 0);
        return Task.FromResult(new EntityBatchRowStats
        {
            Id = entityBatchId,
            Total = statuses.Count,
            Unspecified = Count(EntityBatchRowStatus.Created),
            Approved = Count(EntityBatchRowStatus.Approved),
            Queued = Count(EntityBatchRowStatus.Queued),
            InProgress = Count(EntityBatchRowStatus.Processing),
            Cancelled = Count(EntityBatchRowStatus.Canceled | EntityBatchRowStatus.Interrupted | EntityBatchRowStatus.Ignored),
            Invalid = Count(EntityBatchRowStatus.Invalid | EntityBatchRowStatus.ProcessingFailedInvalidData),
            Succeed = Count(EntityBatchRowStatus.ProcessingSucceededCreated),
            Failed = Count(EntityBatchRowStatus.ProcessingFailed | EntityBatchRowStatus.Error | EntityBatchRowStatus.FinishError)
        });
    }

    /// <summary>
    /// Counts through the same ApplyFilter that GetListAsync pages, so the count and the list agree
    /// for equal filter arguments.
    /// </summary>
    public virtual Task<long> GetCountAsync(
        string filterText = null,
        Guid? entityBatchId = null,
        IEnumerable<EntityBatchRowStatus> statuses = null,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult((long)ApplyFilter(filterText, entityBatchId, statuses).Count());
    }

    public virtual Task<List<ProductBatchRow>> GetListAsync(
        string filterText = null,
        Guid? entityBatchId = null,
        IEnumerable<EntityBatchRowStatus> statuses = null,
        string sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(filterText, entityBatchId, statuses);
        // Sorting is a Dynamic LINQ string such as "Sku desc"; with none, rows keep the store's
        // order.
        if (!sorting.IsNullOrWhiteSpace())
        {
            query = query.OrderBy(sorting);
        }

        return Task.FromResult(query.Skip(skipCount).Take(maxResultCount).ToList());
    }

    /// <summary>
    /// Rows still Processing that were last changed before the threshold go back to Queued.
    /// </summary>
    public virtual async Task<int> RequeueStaleInProgressAsync(Guid entityBatchId, DateTime leaseThreshold, CancellationToken cancellationToken = default)
    {
        // A row is stale when its last change, or its creation if it was never modified, is older
        // than leaseThreshold; it goes back to Queued, where GetForProcessingAsync can claim it
        // again.
        return (int)await SetStatusAsync(entityBatchId,
            x => x.Status == EntityBatchRowStatus.Processing && (x.LastModificationTime ?? x.CreationTime) < leaseThreshold,
            EntityBatchRowStatus.Queued).ConfigureAwait(false);
    }

    /// <summary>
    /// Each filter drops out when its argument is empty: a null batch id matches every batch, a
    /// null or empty status list every status, and blank filterText every row; otherwise filterText
    /// is a substring test on SKU, name or status reason.
    /// </summary>
    protected virtual IQueryable<ProductBatchRow> ApplyFilter(string filterText, Guid? entityBatchId, IEnumerable<EntityBatchRowStatus> statuses)
    {
        // Copied to a list once, so the query below doesn't enumerate the caller's sequence again
        // for each row.
        var statusList = statuses?.ToList();
        return GetQueryable()
            .Where(x => entityBatchId == null || x.EntityBatchId == entityBatchId)
            .Where(x => statusList == null || statusList.Count == 0 || statusList.Contains(x.Status))
            .Where(x => filterText.IsNullOrWhiteSpace() ||
                        (x.Sku != null && x.Sku.Contains(filterText)) ||
                        (x.Name != null && x.Name.Contains(filterText)) ||
                        (x.StatusReason != null && x.StatusReason.Contains(filterText)));
    }

    /// <summary>
    /// The shared path of approve, queue, cancel and requeue: it lists the batch's rows that match
    /// predicate, sets the status and reason on each, saves each through UpdateAsync and returns
    /// how many changed. The matches are listed before the loop, so a change made inside it can't
    /// pull in further rows.
    /// </summary>
    protected virtual async Task<long> SetStatusAsync(Guid entityBatchId, Func<ProductBatchRow, bool> predicate, EntityBatchRowStatus status, string reason = null)
    {
        var rows = GetQueryable().Where(x => x.EntityBatchId == entityBatchId).Where(predicate).ToList();
        foreach (var row in rows)
        {
            row.SetStatus(status, reason);
            await UpdateAsync(row).ConfigureAwait(false);
        }

        return rows.Count;
    }
}
