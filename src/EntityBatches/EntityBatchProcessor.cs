/*
 * Drives the processing of one batch's rows into entities, and the completion of batches.
 * ProcessAsync pulls rows in chunks, first putting back in the queue any rows whose in-progress
 * lease has run out. Each row becomes an entity through the abstract EntityFactory and SaveAsync
 * inside a transactional unit of work of its own, and the outcome is recorded in a separate unit
 * of work. When no rows come back, the batch completes only if none of its rows are Queued or
 * Processing. Completion stores stats through the manager and publishes a completed event, and
 * other entry points sweep stalled batches or cancel an interrupted one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtetor.Galralin;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.Localization;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.DistributedLocking;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Services;
using Ixtetor.Galralin.EventBus.Distributed;
using Ixtetor.Galralin.ExceptionHandling;
using Ixtetor.Galralin.Json;
using Ixtetor.Galralin.Localization;
using Ixtetor.Galralin.Threading;
using Ixtetor.Galralin.Uow;

namespace Ixtetor.Galralin.Batching.EntityBatches
{
    public abstract partial class EntityBatchProcessor<TRow, TEntity> : DomainService, IEntityBatchProcessor<TRow, TEntity>, ITransientDependency
        where TRow : EntityBatchRow
        where TEntity : class, IBatchingEntity
    {
        /// <summary>
        /// Cached localizer, built on the first read of L and cleared whenever LocalizationResource
        /// is set.
        /// </summary>
        private IStringLocalizer? _localizer;
        /// <summary>
        /// Starts as the batching resource, so CreateLocalizer falls back to the factory default
        /// only after LocalizationResource has been set to null.
        /// </summary>
        private Type? _localizationResource = typeof(GalralinBatchingResource);

        public EntityBatchProcessor([NotNull] IEntityBatchRowRepository<TRow> repository,
            [NotNull] EntityBatchManager<TRow> manager)
        {
            Repository = repository;
            Manager = manager;
        }


        /// <summary>
        /// Builds the entity for one row. It is called inside the row's transactional unit of work,
        /// so an exception here marks the row failed rather than stopping the batch.
        /// </summary>
        protected abstract TEntity EntityFactory(TRow row);


        /// <summary>
        /// Persists the entity within the same per-row unit of work. Anything it throws rolls back
        /// that row's writes and is turned into a failed result.
        /// </summary>
        protected abstract Task SaveAsync(TEntity entity);



        /// <summary>
        /// This and the service properties below resolve through LazyServiceProvider on every
        /// access instead of keeping a field.
        /// </summary>
        protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.GetRequiredService<IUnitOfWorkManager>();


        /// <summary>
        /// Read through IOptionsMonitor.CurrentValue, so changed delays, sizes and durations take
        /// effect at the next read, even between chunks or rows of a running batch.
        /// </summary>
        protected EntityBatchOptions ProcessingOptions => LazyServiceProvider.GetRequiredService<IOptionsMonitor<EntityBatchOptions>>().CurrentValue;

        /// <summary>
        /// Read through IOptions, so unlike ProcessingOptions it does not follow later
        /// configuration changes.
        /// </summary>
        protected GalralinEntityBatchOptions Options => LazyServiceProvider.GetRequiredService<IOptions<GalralinEntityBatchOptions>>().Value;

        protected IExceptionToReasonConverter ExceptionToReasonConverter => LazyServiceProvider.GetRequiredService<IExceptionToReasonConverter>();

        protected IDistributedEventBus EventBus => LazyServiceProvider.GetRequiredService<IDistributedEventBus>();

        protected IJsonSerializer JsonSerializer => LazyServiceProvider.GetRequiredService<IJsonSerializer>();

        protected IEntityBatchRepository EntityBatchRepository => LazyServiceProvider.GetRequiredService<IEntityBatchRepository>();


        protected IGalralinDistributedLock DistributedLock => LazyServiceProvider.GetRequiredService<IGalralinDistributedLock>();


        protected IStringLocalizerFactory StringLocalizerFactory => LazyServiceProvider.GetRequiredService<IStringLocalizerFactory>();

        protected IStringLocalizer L
        {
            get
            {
                if (_localizer == null)
                {
                    _localizer = CreateLocalizer();
                }

                return _localizer;
            }
        }

        protected Type LocalizationResource
        {
            // The null-forgiving operator hides that the setter accepts null; CreateLocalizer
            // checks for that case.
            get => _localizationResource!;
            set
            {
                _localizationResource = value;
                // Dropping the cache makes the next read of L build a localizer for the new
                // resource.
                _localizer = null;
            }
        }


        /// <summary>
        /// Uses the set resource when there is one. Otherwise it uses the factory's default
        /// localizer, and it throws when neither exists.
        /// </summary>
        protected virtual IStringLocalizer CreateLocalizer()
        {
            if (LocalizationResource != null)
            {
                return StringLocalizerFactory.Create(LocalizationResource);
            }

            var localizer = StringLocalizerFactory.CreateDefaultOrNull();
            if (localizer == null)
            {
                throw new GalralinException(
                    $"Set {nameof(LocalizationResource)} or define the default localization resource type (by configuring the {nameof(GalralinLocalizationOptions)}.{nameof(GalralinLocalizationOptions.DefaultResourceType)}) to be able to use the {nameof(L)} object!");
            }

            return localizer;
        }


        protected IEntityBatchRowRepository<TRow> Repository { get; }

        protected EntityBatchManager<TRow> Manager { get; }

        /// <summary>
        /// The configured name of the row type; it is sent in the completed event.
        /// </summary>
        public string RowTypeName => Options.Entities.Get<TRow>().RowTypeName;

        /// <summary>
        /// The attribute's unit of work is disabled, so each step below opens and commits its own
        /// short units of work instead of one spanning the whole batch.
        /// </summary>
        [UnitOfWork(IsDisabled = true)]
        public virtual async Task ProcessAsync(Guid entityBatchId, Guid? tenantId, CancellationToken cancellationToken = default)
        {
            // Every step, completion included, runs under the given tenant, and the previous
            // tenant is restored when the block ends.
            using (CurrentTenant.Change(tenantId))
            {
                // Loops chunk by chunk until the read returns no rows; each read asks for at most
                // ProcessingOptions.MaxRowSize rows.
                while (true)
                {
                    var rows = await GetRowsForProcessingAsync(entityBatchId, cancellationToken).ConfigureAwait(false);
                    if (rows.Count == 0)
                    {
                        Logger.LogDebug("No more rows to process {entityBatchId}", entityBatchId);
                        break;
                    }

                    await ProcessAsync(rows).ConfigureAwait(false);
                    // The pause follows every chunk, the last one included. With a
                    // DelayBetweenBatches of 500 ms and three chunks, the run waits 1.5 s in total
                    // before the empty read ends the loop.
                    await Task.Delay(ProcessingOptions.DelayBetweenBatches).ConfigureAwait(false);
                }


                // Completion is tried after the loop but still depends on CanCompleteEntityAsync,
                // so rows left Queued or Processing keep the batch open.
                await ProcessCompletedEntityAsync(entityBatchId, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sweeps batches that have finished rows but have not been marked completed.
        /// </summary>
        [UnitOfWork(IsDisabled = true)]
        public virtual async Task ProcessCompletedEntitysAsync(int maxRowSize, CancellationToken cancellationToken = default)
        {
            Logger.LogInformation("ProcessCompletedEntitys: Start");
            var ids = await GetCompletedEntitysFromRowsAsync(maxRowSize, cancellationToken).ConfigureAwait(false);
            Logger.LogDebug("ProcessCompletedEntity: process {entityCount} entitys", ids.Count);

            // Each batch is tried on its own; an exception is logged and the sweep moves on to the
            // next id.
            foreach (var entityBatchId in ids)
            {
                try
                {
                    await ProcessCompletedEntityAsync(entityBatchId, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Logger.LogInformation("ProcessCompletedEntity: failed {entityBatchId}", entityBatchId);
                    Logger.LogException(e);
                }
            }

            Logger.LogInformation("ProcessCompletedEntitys: Complete");
        }

        /// <summary>
        /// Tries to complete a single batch under the given tenant without processing any rows
        /// first.
        /// </summary>
        [UnitOfWork(IsDisabled = true)]
        public virtual async Task ProcessCompletedAsync(Guid entityBatchId, Guid? tenantId, CancellationToken cancellationToken = default)
        {
            using (CurrentTenant.Change(tenantId))
            {
                await ProcessCompletedEntityAsync(entityBatchId, cancellationToken).ConfigureAwait(false);
            }
        }


        protected virtual async Task<List<Guid>> GetCompletedEntitysFromRowsAsync(int maxRowSize, CancellationToken cancellationToken)
        {
            using var uow = UnitOfWorkManager.Begin();
            // Cutoff for the row query: the current clock time minus MinimumCompletedLifespan, so
            // a lifespan of one hour gives a cutoff one hour in the past.
            var lastCreationTime = Clock.Now - ProcessingOptions.MinimumCompletedLifespan;
            var entityBatchIds = await Repository.GetCompletedEntityBatchIdsAsync(lastCreationTime, maxRowSize, cancellationToken).ConfigureAwait(false);
            // Several rows can carry the same batch id, so ids are made distinct before only the
            // batches not yet completed are kept.
            entityBatchIds = await EntityBatchRepository.GetNotCompletedIdsByIdsAsync(entityBatchIds.Distinct().ToArray(), cancellationToken).ConfigureAwait(false);
            return entityBatchIds;
        }

        protected virtual async Task ProcessCompletedEntityAsync(Guid entityBatchId, CancellationToken cancellationToken)
        {
            Logger.LogDebug("ProcessCompletedEntity: Start {entityBatchId}", entityBatchId);
            // A batch with pending rows is only logged and left open; because it stays not
            // completed, a later sweep can pick it up again.
            if (await CanCompleteEntityAsync(entityBatchId, cancellationToken).ConfigureAwait(false))
            {
                await CompleteEntityBatchAsync(entityBatchId, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                Logger.LogInformation("ProcessCompletedEntity: can not complete {entityBatchId}", entityBatchId);
            }

            Logger.LogDebug("ProcessCompletedEntity: Complete {entityBatchId}", entityBatchId);
        }

        /// <summary>
        /// Cancels an interrupted batch. Its rows get the reason "Interrupted" and the batch is
        /// flagged completed, both inside one unit of work that commits them together.
        /// </summary>
        [UnitOfWork(IsDisabled = true)]
        public virtual async Task ProcessInterruptedAsync(Guid entityBatchId, Guid? tenantId, CancellationToken cancellationToken = default)
        {
            using (CurrentTenant.Change(tenantId))
            {
                using var uow = UnitOfWorkManager.Begin();

                var entity = await EntityBatchRepository.GetAsync(entityBatchId, cancellationToken: cancellationToken).ConfigureAwait(false);

                Logger.LogInformation("ProcessInterrupted: Begin cancel rows {entityBatchId}", entityBatchId);
                var rowsAffected = await Repository.CancelAsync(entityBatchId, reason: "Interrupted", cancellationToken: cancellationToken).ConfigureAwait(false);
                Logger.LogInformation("ProcessInterrupted: End cancel rows {entityBatchId} rowsAffected: {rowsAffected}", entityBatchId, rowsAffected);
                // No update call is made here; the flag is left to the unit of work completed
                // below.
                entity.IsCompleted = true;

                await uow.CompleteAsync().ConfigureAwait(false);
            }
        }

        protected virtual async Task<bool> CanCompleteEntityAsync(Guid entityBatchId, CancellationToken cancellationToken)
        {
            using var uow = UnitOfWorkManager.Begin();
            // Counts only rows in Queued or Processing. Rows in any other status, Created
            // included, do not hold back completion.
            var count = await Repository.GetCountAsync(entityBatchId: entityBatchId,
                statuses: new[] { EntityBatchRowStatus.Processing, EntityBatchRowStatus.Queued },
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // Zero pending rows means the batch can complete, so a batch with no rows at all
            // completes too.
            return count == 0;
        }

        protected virtual async Task CompleteEntityBatchAsync(Guid entityBatchId, CancellationToken cancellationToken)
        {
            Logger.LogInformation("ProcessCompleted: Begin complete {entityBatchId}", entityBatchId);

            using var uow = UnitOfWorkManager.Begin();
            var stats = await Repository.GetStatsAsync(entityBatchId, cancellationToken).ConfigureAwait(false);
            Logger.LogInformation("ProcessCompleted: with stats {entityBatchId} {stats}", entityBatchId, stats);

            // The manager's completion and the completed event share this unit of work and commit
            // together at CompleteAsync below.
            await Manager.CompleteAsync(entityBatchId, stats, null).ConfigureAwait(false);
            await EventBus.PublishAsync(new EntityBatchCompletedEto
            {
                Id = entityBatchId,
                RowTypeName = RowTypeName,
            }, true, true).ConfigureAwait(false);

            await uow.CompleteAsync().ConfigureAwait(false);
            Logger.LogInformation("ProcessCompleted: End complete {entityBatchId}", entityBatchId);
        }


        protected virtual async Task<List<TRow>> GetRowsForProcessingAsync(Guid entityBatchId, CancellationToken cancellationToken)
        {
            // Stale rows are requeued in their own committed unit of work first, so the read that
            // follows can return them.
            await RequeueStaleInProgressAsync(entityBatchId, cancellationToken).ConfigureAwait(false);
            using var uow = UnitOfWorkManager.Begin();
            var rows = await Repository.GetForProcessingAsync(entityBatchId, ProcessingOptions.MaxRowSize, cancellationToken: cancellationToken).ConfigureAwait(false);
            await uow.CompleteAsync().ConfigureAwait(false);
            return rows;
        }

        protected virtual async Task RequeueStaleInProgressAsync(Guid entityBatchId, CancellationToken cancellationToken)
        {
            // With an InProgressLeaseDuration of ten minutes, the cutoff passed to the repository
            // is ten minutes before the current clock time.
            var staleBefore = Clock.Now - ProcessingOptions.InProgressLeaseDuration;
            using var uow = UnitOfWorkManager.Begin();
            var requeued = await Repository.RequeueStaleInProgressAsync(entityBatchId, staleBefore, cancellationToken).ConfigureAwait(false);
            // Only a non-zero count is logged, and it is logged as a warning.
            if (requeued > 0)
            {
                Logger.LogWarning("Requeue stale rows: {count} for entityBatchId: {entityBatchId}", requeued, entityBatchId);
            }

            await uow.CompleteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Rows run one after another, never in parallel, with DelayBetweenRows after each row, the
        /// last one included.
        /// </summary>
        protected virtual async Task ProcessAsync(List<TRow> rows)
        {
            Logger.LogDebug("Begin process rows {count}", rows.Count);
            foreach (var row in rows)
            {
                await ProcessAndUpdateAsync(row).ConfigureAwait(false);
                await Task.Delay(ProcessingOptions.DelayBetweenRows).ConfigureAwait(false);
            }

            Logger.LogDebug("Complete process rows {count}", rows.Count);
        }


        protected virtual async Task<EntityBatchRowResult> ProcessRowAsync(TRow row)
        {
            Logger.LogDebug("Begin process row {id}", row.Id);
            try
            {
                // requiresNew gives each row a transaction of its own, so a failure rolls back
                // only this row's writes.
                using var uow = UnitOfWorkManager.Begin(isTransactional: true, requiresNew: true);
                var entity = await MapToEntityAsync(row).ConfigureAwait(false);
                await SaveAsync(row, entity).ConfigureAwait(false);
                await uow.CompleteAsync().ConfigureAwait(false);
                return EntityBatchRowResult.CreateSuccess();
            }
            catch (Exception e)
            {
                // Only exceptions that implement IHasErrorCode supply a code; for all others
                // errorCode is null.
                var errorCode = (e as IHasErrorCode)?.Code;
                Logger.LogWarning("End process row {id} with error code: {errorCode}", row.Id, errorCode);
                Logger.LogException(e);
                // The exception is not rethrown. It becomes a failed result holding a localized
                // message, the error code and the serialized exception Data, and
                // ProcessAndUpdateAsync stores that result on the row.
                return EntityBatchRowResult.CreateFailed(ExceptionToReasonConverter.GetLocalizeExceptionMessageOrDefault(e), errorCode, JsonSerializer.Serialize(e.Data));
            }
            finally
            {
                Logger.LogDebug("End process row {id}", row.Id);
            }
        }



        /// <summary>
        /// Processes the row, then records its result in a unit of work of its own.
        /// </summary>
        protected virtual async Task ProcessAndUpdateAsync(TRow row)
        {
            var result = await ProcessRowAsync(row).ConfigureAwait(false);
            // This runs after the row's own unit of work has ended, so a failed row's result is
            // still stored even though its entity writes were rolled back.
            using var uow = UnitOfWorkManager.Begin();
            // The processed time is read from Clock after the row has been processed, not before.
            await Repository.MarkAsProcessedAsync(row.Id, Clock.Now, result).ConfigureAwait(false);
            await uow.CompleteAsync().ConfigureAwait(false);
        }

        protected virtual async Task<TEntity> MapToEntityAsync(TRow row)
        {
            var entity = EntityFactory(row);
            // Links the new entity back to the row it was built from.
            entity.BatchRowId = row.Id;
            await Task.CompletedTask.ConfigureAwait(false);
            return entity;
        }


        /// <summary>
        /// Overridable hook that also receives the row; the default ignores the row and calls the
        /// abstract SaveAsync.
        /// </summary>
        protected virtual Task SaveAsync(TRow row, TEntity entity)
        {
            return SaveAsync(entity);
        }
    }
}
