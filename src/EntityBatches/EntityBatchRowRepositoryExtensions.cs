/*
 * Shortcuts over the row repositories. The two list readers fetch one batch's rows in a single
 * call with maxResultCount set to int.MaxValue, so no rows are paged away. The marker unpacks an
 * EntityBatchRowResult into the flat arguments that the repository's own MarkAsProcessedAsync
 * takes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public static class EntityBatchRowRepositoryExtensions
{
    public static async Task<List<T>> GetRowsAsync<T>(this IEntityBatchRowRepository<T> repository, Guid entityBatchId,
        CancellationToken cancellationToken = default) where T : EntityBatchRow
    {
        return await repository.GetListAsync(entityBatchId: entityBatchId, maxResultCount: int.MaxValue, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public static async Task<List<T>> GetInvalidRowsAsync<T>(this IEntityBatchRowRepository<T> repository, Guid entityBatchId,
        CancellationToken cancellationToken = default) where T : EntityBatchRow
    {
        // This is the same unpaged read as GetRowsAsync, with the statuses filter narrowed to
        // Invalid only.
        return await repository.GetListAsync(entityBatchId: entityBatchId, statuses: new[] { EntityBatchRowStatus.Invalid },
            maxResultCount: int.MaxValue, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes the result's fields and the cancellation token on to the repository call.
    /// </summary>
    public static Task MarkAsProcessedAsync(this IEntityBatchRowRepository repository, Guid id, DateTime processedTime,
        EntityBatchRowResult result, CancellationToken cancellationToken = default)
    {
        // result must not be null: its properties are read here, so a null result throws
        // NullReferenceException before the repository is called.
        return repository.MarkAsProcessedAsync(id, processedTime, result.Success, result.Reason, result.ErrorCode,
            result.ExceptionData, cancellationToken);
    }
}
