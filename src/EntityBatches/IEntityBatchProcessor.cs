using System;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.Galralin.DependencyInjection;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>
/// Runs batches row by row; it is resolved anew on each injection.
/// </summary>
public interface IEntityBatchProcessor : ITransientDependency
{
    /// <summary>
    /// Tenant id is passed explicitly because processing runs outside a request.
    /// </summary>
    Task ProcessAsync(Guid entityBatchId, Guid? tenantId, CancellationToken cancellationToken = default);

    Task ProcessInterruptedAsync(Guid entityBatchId, Guid? tenantId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Handles up to maxRowSize batches in one call.
    /// </summary>
    Task ProcessCompletedEntitysAsync(int maxRowSize, CancellationToken cancellationToken = default);

    Task ProcessCompletedAsync(Guid entityBatchId, Guid? tenantId, CancellationToken cancellationToken = default);
}

/// <summary>
/// A processor that turns rows of TRow into TEntity; its type arguments give the batch
/// configuration's row and entity types.
/// </summary>
public interface IEntityBatchProcessor<TRow, TEntity> : IEntityBatchProcessor
    where TRow : EntityBatchRow
    where TEntity : class, IBatchingEntity
{
}
