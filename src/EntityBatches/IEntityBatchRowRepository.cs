using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>
/// Non-generic contract for entity-batch row repositories. Handler-agnostic — no row shape, no DbSet, no export.
/// Portal-side handler implementation that writes per-row data depends on this and on
/// <see cref="IEntityBatchRowRepository{TRow}"/>; read-only handler consumers that don't need to write rows depend
/// only on this. Portal-provided row + repository implementations must also implement
/// <see cref="IEntityBatchRowRepository{TRow}"/> so the DI can hand the same instance to both the lifecycle worker
/// (which uses this contract) and the handler (which uses the typed contract).
/// </summary>
public interface IEntityBatchRowRepository : IRepository
{
    /// <summary>Hard-delete every row for the given batch. Used by Cancel before delegating to the parent repo.</summary>
    Task<long> DeleteAsync(Guid entityBatchId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Bulk-transition every <see cref="EntityBatchRowStatus.Pending"/> row for the batch to
    /// <see cref="EntityBatchRowStatus.Approved"/>. Used by the Approve action so the worker can mutate them per-row
    /// while the parent flips to <c>Queued</c>. Returns the affected row count for audit logging.
    /// </summary>
    Task<long> ApproveAsync(Guid entityBatchId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Bulk-transition every reviewable row (<see cref="EntityBatchRowStatus.Pending"/> and
    /// <see cref="EntityBatchRowStatus.Approved"/>) for the batch to <see cref="EntityBatchRowStatus.Queued"/>. Used by
    /// Process-all so both single-batch reviews and the single-batch flow in a multi-batch review advance to Queued —
    /// the pre-terminal "ready to be picked up" status — in lockstep with one row fetch per row in the worker.
    /// Returns the affected row count.
    /// </summary>
    Task<long> QueueAsync(Guid entityBatchId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Bulk-transition every non-terminal row (Pending / Approved / Queued) for the batch to
    /// <see cref="EntityBatchRowStatus.Cancelled"/>, stamping the supplied reason text on each. Used by Cancel before
    /// the batch row itself is hard-deleted — preserves an audit trail of what was cancelled and why, even though the
    /// parent row is gone. Terminal rows (Completed, Failed) are left untouched. Returns the affected row count.
    /// </summary>
    Task<long> CancelAsync(Guid entityBatchId, string reason, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns ids of Completed or Failed batches whose terminal-promotion vote has aged past
    /// <paramref name="threshold"/> — measured from the max *ProcessedTime* across the batch's terminal rows, not
    /// ModificationTime, so where-unaware decoration updates cannot defer promotion. Capped at
    /// <paramref name="maxResultCount"/>.
    /// </summary>
    Task<List<Guid>> GetCompletedEntityBatchIdsAsync(DateTime threshold, int maxResultCount, CancellationToken cancellationToken = default);

    /// <summary>
    /// Transition the row identified by <paramref name="id"/> from <see cref="EntityBatchRowStatus.InProgress"/> to a
    /// terminal status in a single DB write — and write the per-row audit columns at the same time (no second write
    /// pass). On success: status = Completed, StatusReason = <paramref name="reason"/> (optional informational note),
    /// ProcessedTime = <paramref name="processedTime"/>, ErrorCode / ExceptionData untouched (initially empty). On
    /// failure: status = Failed, StatusReason = <paramref name="reason"/> (required localized message),
    /// ProcessedTime = <paramref name="processedTime"/>, ErrorCode / ExceptionData populate from the optional
    /// diagnostic parameters. The WHERE guard (status = InProgress) makes the UPDATE idempotent vs. concurrent writers.
    /// </summary>
    Task MarkAsProcessedAsync(Guid id, DateTime processedTime, bool success, string reason, string errorCode, string exceptionData, CancellationToken cancellationToken = default);
}

/// <summary>
/// Typed contract for row repositories — extends <see cref="IEntityBatchRowRepository"/> with row-shape-dependent
/// queries used by the portal-side handler (post-approval worker iteration, counts, list, stats). NOT registered in
/// the framework as-is — portals provide a row entity derived from
/// <see cref="EntityBatchRow"/> + a typed EF repository implementing both <see cref="IEntityBatchRowRepository{T}"/>
/// and the framework's <see cref="IRepository{T, TKey}"/> with TKey = Guid. The portal registration hands the same
/// instance to both the typed handler that consumes it (as <see cref="IEntityBatchRowRepository{T}"/>) and the
/// generic lifecycle worker (as <see cref="IEntityBatchRowRepository"/>).
/// </summary>
public interface IEntityBatchRowRepository<TRow> : IRepository<TRow, Guid>, IEntityBatchRowRepository
        where TRow : EntityBatchRow
{
    /// <summary>
    /// Paginated read of <see cref="EntityBatchRowStatus.Approved"/> rows for the post-approval handler. Any optional
    /// per-batch side effects (e.g. the legacy claim sweep) run at the handler level before/after each row's
    /// operation — the lifecycle worker itself stays row-only.
    /// </summary>
    Task<List<TRow>> GetForProcessingAsync(Guid entityBatchId, int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default);

    /// <summary>Per-status row count + total for a batch. Powers the review-page stats bar.</summary>
    Task<EntityBatchRowStats> GetStatsAsync(Guid entityBatchId, CancellationToken cancellationToken = default);

    /// <summary>Multi-batch list count — backs the resources grid. All filters optional; status defaults to all when empty.</summary>
    Task<long> GetCountAsync(
        string filterText = null,
        Guid? entityBatchId = null,
        IEnumerable<EntityBatchRowStatus> statuses = null,
        CancellationToken cancellationToken = default);

    /// <summary>Multi-batch list page — same filter set as the count, adds sort + pagination.</summary>
    Task<List<TRow>> GetListAsync(
        string filterText = null,
        Guid? entityBatchId = null,
        IEnumerable<EntityBatchRowStatus> statuses = null,
        string sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sweep InProgress rows whose lock has not been touched since <paramref name="leaseThreshold"/> and re-queue
    /// them to <see cref="EntityBatchRowStatus.Queued"/>, clearing per-row worker observability. Recovers
    /// from worker instances that crashed or hard-restarted mid-row. Returns the affected row count so the lifecycle
    /// worker can log it.
    /// </summary>
    Task<int> RequeueStaleInProgressAsync(Guid entityBatchId, DateTime leaseThreshold, CancellationToken cancellationToken = default);
}
