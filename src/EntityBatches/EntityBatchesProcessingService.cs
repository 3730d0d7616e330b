/*
 * Runs the lifecycle passes for entity batches: waiting, interrupted and completed. For waiting
 * and interrupted batches it reads a bounded list from the repository in its own short, untracked
 * unit of work. It then walks that list one batch at a time, looking up the processor type
 * configured for the batch's row type and resolving it from the container. The completed pass
 * instead visits every configured entity type and hands maxRowSize straight to its processor. The
 * public passes disable the ambient unit of work, so each processor call runs outside any
 * transaction opened here.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.Domain.Services;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.DistributedLocking;
using Ixtetor.Galralin.Timing;
using Ixtetor.Galralin.Uow;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>
/// 批处理实体服务
/// </summary>
public class EntityBatchesProcessingService : DomainService, ITransientDependency
{
    protected EntityBatchOptions ProcessingOptions { get; }
    /// <summary>
    /// Holds the entity configurations; Get looks one up by row type name and GetAll returns all of
    /// them, each carrying its processor type.
    /// </summary>
    protected GalralinEntityBatchOptions Options { get; }
    protected IEntityBatchRepository Repository { get; }

    public EntityBatchesProcessingService(IEntityBatchRepository repository
        , IOptions<GalralinEntityBatchOptions> options
        , IOptions<EntityBatchOptions> processingOptions)
    {
        Repository = repository;
        Options = options.Value;
        ProcessingOptions = processingOptions.Value;
    }

    [UnitOfWork(IsDisabled = true)]
    public virtual async Task ProcessCompletedAsync(int maxRowSize)
    {
        Logger.LogInformation("ProcessCompletedEntitys: Start");

        var entityConfigs = Options.Entities.GetAll();
        foreach (var batchConfig in entityConfigs)
        {
            Logger.LogDebug("ProcessCompletedEntitys: Start {EntityName} {RowTypeName}", batchConfig.EntityName, batchConfig.RowTypeName);
            var processorType = batchConfig.ProcessorType;

            // GetRequiredService throws when the type is not registered at all; the as cast yields
            // null only when the resolved object does not implement IEntityBatchProcessor.
            var processor = this.LazyServiceProvider.GetRequiredService(processorType) as IEntityBatchProcessor;
            if (processor == null)
            {
                Logger.LogError($"Processor type {processorType} is not registered as IEntityBatchProcessor.");
                // A bad processor for one configuration is logged and skipped so the remaining
                // configurations still run, unlike the per-batch methods below, which throw.
                continue;
            }

            // Passes maxRowSize through to the processor, which picks its own completed batches;
            // this pass does not query the repository itself.
            await processor
                .ProcessCompletedEntitysAsync(maxRowSize)
                .ConfigureAwait(false);

            Logger.LogDebug("ProcessCompletedEntitys: Complete {EntityName} {RowTypeName}", batchConfig.EntityName, batchConfig.RowTypeName);
        }

        Logger.LogInformation("ProcessCompletedEntitys: Complete");
    }

    /// <summary>
    /// Finishes a single batch by handing its Id and TenantId to the processor configured for its
    /// row type, inside a logging scope carrying the batch identity.
    /// </summary>
    protected virtual async Task CompleteEntityAsync(EntityBatch entity)
    {
        using (this.Logger.BeginScope(new { entity.Id, entity.EntityName, entity.Name }))
        {
            Logger.LogInformation("CompleteEntity: Start {Id} {EntityName} {Name}", entity.Id, entity.EntityName, entity.Name);

            // The processor is chosen by RowTypeName, not by EntityName.
            var processorType = Options.Entities.Get(entity.RowTypeName).ProcessorType;

            var processor = this.LazyServiceProvider.GetRequiredService(processorType) as IEntityBatchProcessor;
            if (processor == null)
            {
                throw new GalralinException($"Processor type {processorType} is not registered as IEntityBatchProcessor.");
            }

            await processor
                .ProcessCompletedAsync(entity.Id, entity.TenantId)
                .ConfigureAwait(false);

            Logger.LogInformation("CompleteEntity: Complete {Id} {EntityName} {Name}", entity.Id, entity.EntityName, entity.Name);
        }
    }

    #region Waiting

    [UnitOfWork(IsDisabled = true)]
    public virtual async Task ProcessWaitingAsync(int maxRowSize)
    {
        Logger.LogInformation("ProcessWaitingEntitys: Start");

        var entitys = await this.GetWaitingEntitysAsync(maxRowSize)
            .ConfigureAwait(false);

        // Batches run one after another; an exception from one processor leaves this loop, so
        // later batches in the list wait for the next run.
        foreach (var entity in entitys)
        {
            await this.ProcessWaitingEntityAsync(entity)
                .ConfigureAwait(false);
        }

        Logger.LogInformation("ProcessWaitingEntitys: Completed");
    }

    /// <summary>
    /// Starts processing of one waiting batch; a processor type that does not implement
    /// IEntityBatchProcessor throws here instead of being skipped.
    /// </summary>
    protected virtual async Task ProcessWaitingEntityAsync(EntityBatch entity)
    {
        using (this.Logger.BeginScope(new { entity.Id, entity.EntityName, entity.Name }))
        {
            Logger.LogInformation("ProcessWaitingEntityAsync: Start {Id} {EntityName} {Name}", entity.Id, entity.EntityName, entity.Name);

            var processorType = Options.Entities.Get(entity.RowTypeName).ProcessorType;

            var processor = this.LazyServiceProvider.GetRequiredService(processorType) as IEntityBatchProcessor;
            if (processor == null)
            {
                throw new GalralinException($"Processor type {processorType} is not registered as IEntityBatchProcessor.");
            }

            await processor
                .ProcessAsync(entity.Id, entity.TenantId)
                .ConfigureAwait(false);

            Logger.LogInformation("ProcessWaitingEntity: Complete {Id} {EntityName} {Name}", entity.Id, entity.EntityName, entity.Name);
        }
    }


    /// <summary>
    /// The list is fully loaded before the unit of work completes, and with tracking disabled the
    /// returned batches are detached, used only for their Id, TenantId, RowTypeName and names.
    /// </summary>
    protected virtual async Task<List<EntityBatch>> GetWaitingEntitysAsync(int maxRowSize)
    {
        //此处单独使用无事务的uow，以免后续处理出现异常时回滚
        using (var uow = UnitOfWorkManager.Begin())
        using (Repository.DisableTracking())
        {
            var entitys = await Repository.GetWaitingAsync(maxRowSize).ConfigureAwait(false);

            await uow.CompleteAsync().ConfigureAwait(false);

            return entitys;
        }
    }

    #endregion

    #region Interrupted

    [UnitOfWork(IsDisabled = true)]
    public virtual async Task ProcessInterruptedAsync(int maxRowSize)
    {
        Logger.LogInformation("ProcessInterruptedEntitys: Start");

        var entitys = await this.GetInterruptedEntitysAsync(maxRowSize)
            .ConfigureAwait(false);

        foreach (var entity in entitys)
        {
            await this.ProcessInterruptedEntityAsync(entity)
                .ConfigureAwait(false);
        }

        Logger.LogInformation("ProcessInterruptedEntitys: Completed");
    }

    /// <summary>
    /// Hands one interrupted batch to its processor's ProcessInterruptedAsync, with the same lookup
    /// and failure rule as the waiting path.
    /// </summary>
    protected virtual async Task ProcessInterruptedEntityAsync(EntityBatch entity)
    {
        using (this.Logger.BeginScope(new { entity.Id, entity.EntityName, entity.Name }))
        {
            Logger.LogInformation("ProcessInterruptedEntity: Start {Id} {EntityName} {Name}", entity.Id, entity.EntityName, entity.Name);

            var processorType = Options.Entities.Get(entity.RowTypeName).ProcessorType;

            var processor = this.LazyServiceProvider.GetRequiredService(processorType) as IEntityBatchProcessor;
            if (processor == null)
            {
                throw new GalralinException($"Processor type {processorType} is not registered as IEntityBatchProcessor.");
            }

            await processor
                .ProcessInterruptedAsync(entity.Id, entity.TenantId)
                .ConfigureAwait(false);

            Logger.LogInformation("ProcessInterruptedEntity: Complete {Id} {EntityName} {Name}", entity.Id, entity.EntityName, entity.Name);
        }
    }

    /// <summary>
    /// Mirrors GetWaitingEntitysAsync but reads interrupted batches, so the same detached, bounded
    /// list applies.
    /// </summary>
    protected virtual async Task<List<EntityBatch>> GetInterruptedEntitysAsync(int maxRowSize)
    {
        //此处单独使用无事务的uow，以免后续处理出现异常时回滚
        using (var uow = UnitOfWorkManager.Begin())
        using (Repository.DisableTracking())
        {
            var entitys = await Repository.GetInterruptedAsync(maxRowSize).ConfigureAwait(false);

            await uow.CompleteAsync().ConfigureAwait(false);

            return entitys;
        }
    }

    #endregion

    /// <summary>
    /// Resolved through LazyServiceProvider on each access rather than injected in the constructor.
    /// </summary>
    protected IUnitOfWorkManager UnitOfWorkManager => this.LazyServiceProvider.GetRequiredService<IUnitOfWorkManager>();
}
