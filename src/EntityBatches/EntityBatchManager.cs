/*
 * Drives an entity batch through its lifecycle. Each action loads the batch from the repository,
 * wraps it in a freshly built state-machine workflow, fires one transition or edits fields, and
 * saves it back with the caller's concurrency stamp. Public actions go through
 * GetEntityAndFireAsync or GetEntityAndWorkflowAsync, and both funnel into GetAndUpdateAsync,
 * which keeps a fixed order of load, mutate, then save. The workflow-based variant passes a user
 * id, so it only finds batches that user created. The read-only queries build a workflow without
 * saving anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixtetor.Galralin.Batching.GlobalFeatures;
using Ixtetor.Galralin.Data;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Services;
using Ixtetor.Galralin.GlobalFeatures;
using Ixtetor.Galralin.Auditing;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>
/// TEntityRow only picks the row repository that is handed to every workflow; this class never
/// reads rows itself.
/// </summary>
public class EntityBatchManager<TEntityRow> : DomainService
    where TEntityRow : EntityBatchRow
{
    /// <summary>
    /// Resolved from the lazy service provider on each access rather than injected through the
    /// constructor.
    /// </summary>
    protected IAuditingManager AuditingManage => LazyServiceProvider.GetRequiredService<IAuditingManager>();

    protected IEntityBatchRepository Repository => LazyServiceProvider.GetRequiredService<IEntityBatchRepository>();

    /// <summary>
    /// Constructor-injected, unlike the lazily resolved properties, because GenerateWorkflow passes
    /// it explicitly into every workflow it builds.
    /// </summary>
    protected IEntityBatchRowRepository<TEntityRow> RowRepository { get; }

    public EntityBatchManager(IEntityBatchRowRepository<TEntityRow> rowRepository)
    {
        RowRepository = rowRepository;
    }

    /// <summary>
    /// Gets the actions permitted for the entity batch.
    /// </summary>
    public virtual async Task<IEnumerable<string>> GetPermittedActionsAsync(Guid id)
    {
        var workflow = await GetWorkflowAsync(id).ConfigureAwait(false);
        // Workflow triggers are turned into plain strings by interpolation, so callers receive
        // names rather than enum values.
        var result = workflow.GetPermittedActions().Select(x => $"{x}").ToList();

        // Export actions are not workflow triggers; they are added here from the current status.
        // For example, a Partial batch gets the workflow's triggers plus Export, ExportAll and
        // ExportFailed, while an Invalid batch gets Export and ExportInvalid.
        if (workflow.IsInStatus(EntityBatchStatus.Invalid) ||
            workflow.IsInStatus(EntityBatchStatus.Success) ||
            workflow.IsInStatus(EntityBatchStatus.Partial))
        {
            result.Add("Export");
        }
        if (workflow.IsInStatus(EntityBatchStatus.Success))
        {
            result.Add("ExportAll");
        }
        if (workflow.IsInStatus(EntityBatchStatus.Invalid))
        {
            result.Add("ExportInvalid");
        }
        if (workflow.IsInStatus(EntityBatchStatus.Partial))
        {
            result.Add("ExportAll");
            result.Add("ExportFailed");
        }

        return result;
    }

    /// <summary>
    /// Gets the DOT graph display of the state machine.
    /// </summary>
    public virtual async Task<string> GetDotGraphAsync(Guid id)
    {
        // Loads without a creator filter and saves nothing, so this is a pure read.
        var workflow = await GetWorkflowAsync(id).ConfigureAwait(false);
        return workflow.GetDotGraph();
    }

    public virtual async Task<EntityBatch> ImportAsync(Guid id, Guid userId, string fileName, string fileToken, string concurrencyStamp)
    {
        // Goes through GetEntityAndFireAsync, so the batch is loaded by id alone, with no check
        // that userId created it.
        return await GetEntityAndFireAsync(id, concurrencyStamp, async workflow => await workflow.ImportAsync(userId, fileName, fileToken).ConfigureAwait(false))
            .ConfigureAwait(false);
    }

    public virtual async Task<EntityBatch> ClearDataAsync(Guid id, Guid userId, string concurrencyStamp)
    {
        // Goes through GetEntityAndWorkflowAsync with userId, so only a batch created by this user
        // is loaded.
        return await GetEntityAndWorkflowAsync(id, userId, concurrencyStamp, async (entity, workflow) =>
            await workflow.ClearDataAsync(userId).ConfigureAwait(false)).ConfigureAwait(false);
    }

    public virtual async Task<EntityBatch> ParseAsync(Guid id, Guid userId, string concurrencyStamp)
    {
        return await GetEntityAndWorkflowAsync(id, userId, concurrencyStamp, async (entity, workflow) =>
             await workflow.ParseAsync(userId).ConfigureAwait(false)).ConfigureAwait(false);
    }

    public virtual async Task<EntityBatch> CompleteParseAsync(Guid id, Guid userId, string invalidRowsToken, string concurrencyStamp)
    {
        return await GetEntityAndFireAsync(id, concurrencyStamp, async workflow => await workflow.CompleteParseAsync(userId, false, invalidRowsToken).ConfigureAwait(false))
            .ConfigureAwait(false);
    }
    /// <summary>
    /// Derives the success flag from row counts instead of a token. For example, {Invalid: 0,
    /// Valid: 5} makes isAnyRowsInvalid false and passes true, while {Invalid: 2} passes false. The
    /// invalid-rows token is always null on this path.
    /// </summary>
    public virtual async Task<EntityBatch> CompleteParseAsync(Guid id, Guid userId, Dictionary<EntityBatchRowStatus, int> rowStats, string concurrencyStamp)
    {
        var isAnyRowsInvalid = rowStats.Any(x => x.Key == EntityBatchRowStatus.Invalid && x.Value > 0);
        return await GetEntityAndFireAsync(id, concurrencyStamp, async workflow => await workflow.CompleteParseAsync(userId, !isAnyRowsInvalid, null).ConfigureAwait(false))
            .ConfigureAwait(false);
    }

    public virtual async Task<EntityBatch> SubmitAsync(Guid id, Guid userId, string concurrencyStamp)
    {
        return await GetEntityAndFireAsync(id, concurrencyStamp, async workflow => await workflow.SubmitAsync(userId).ConfigureAwait(false))
            .ConfigureAwait(false);
    }

    public virtual async Task<EntityBatch> AcceptAsync(Guid id, Guid userId, string reason, string concurrencyStamp)
    {
        return await GetEntityAndFireAsync(id, concurrencyStamp, async workflow => await workflow.AcceptAsync(userId, reason).ConfigureAwait(false))
            .ConfigureAwait(false);
    }

    public virtual async Task<EntityBatch> ApproveAsync(Guid id, Guid userId, string reason, string concurrencyStamp)
    {
        return await GetEntityAndFireAsync(id, concurrencyStamp, async workflow => await workflow.ApproveAsync(userId, reason).ConfigureAwait(false))
            .ConfigureAwait(false);
    }

    public virtual async Task<EntityBatch> ScheduleAsync(Guid id, Guid userId, string concurrencyStamp)
    {
        return await GetEntityAndFireAsync(id, concurrencyStamp, async workflow => await workflow.ScheduleAsync().ConfigureAwait(false))
            .ConfigureAwait(false);
    }

    public virtual async Task<EntityBatch> StartAsync(Guid id, Guid userId, string concurrencyStamp)
    {
        return await GetEntityAndFireAsync(id, concurrencyStamp, async workflow => await workflow.StartAsync().ConfigureAwait(false))
            .ConfigureAwait(false);
    }

    public virtual async Task<EntityBatch> CancelAsync(Guid id, Guid userId, string reason, string concurrencyStamp)
    {
        return await GetEntityAndFireAsync(id, concurrencyStamp, async workflow => await workflow.CancelAsync(userId, reason).ConfigureAwait(false))
            .ConfigureAwait(false);
    }

    public virtual async Task<EntityBatch> RejectAsync(Guid id, Guid userId, string reason, string concurrencyStamp)
    {
        return await GetEntityAndFireAsync(id, concurrencyStamp, async workflow => await workflow.RejectAsync(userId, reason).ConfigureAwait(false))
            .ConfigureAwait(false);
    }

    public virtual async Task<EntityBatch> CompleteAsync(Guid id, EntityBatchRowStats stats, string concurrencyStamp)
    {
        var result = await GetEntityAndFireAsync(id, concurrencyStamp, async workflow => await workflow.CompleteAsync(stats).ConfigureAwait(false))
            .ConfigureAwait(false);

        // Assigned after GetEntityAndFireAsync has already handed the entity to
        // Repository.UpdateAsync, so the value is set on the returned instance after that save
        // call.
        result.IsCompleted = stats.IsCompleted();

        return result;
    }

    public virtual async Task<EntityBatch> UpdateAsync(Guid id, Guid userId, string name, string description, DateTime? scheduleTime, string concurrencyStamp)
    {
        return await GetEntityAndWorkflowAsync(id, userId, concurrencyStamp, (entity, workflow) =>
        {
            // Throwing inside the updater stops GetAndUpdateAsync before its save step, so a
            // non-Draft batch is left unchanged in the repository.
            if (!workflow.IsInStatus(EntityBatchStatus.Draft))
            {
                throw new EntityBatchInvalidStatusException(entity.Id, entity.Status, "Update");
            }

            entity.Name = name;
            entity.Description = description;

            // When the scheduling feature is off, the scheduleTime argument is ignored and the
            // stored schedule time stays as it was.
            if (GlobalFeatureManager.Instance.IsEnabled<EntityBatchSchedulingFeature>())
            {
                entity.ScheduleTime = scheduleTime;
            }

            return Task.CompletedTask;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads by id only and gives the callback just the workflow; use GetEntityAndWorkflowAsync
    /// when the callback must edit the entity or the load must be limited to the creator.
    /// </summary>
    protected virtual async Task<EntityBatch> GetEntityAndFireAsync(Guid id, string concurrencyStamp, Func<EntityBatchWorkflow, Task> func)
    {
        return await GetAndUpdateAsync(id, concurrencyStamp, async entity =>
        {
            var workflow = GenerateWorkflow(entity);
            await func(workflow).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    protected virtual async Task<EntityBatch> GetEntityAndWorkflowAsync(Guid id, Guid? userId, string concurrencyStamp, Func<EntityBatch, EntityBatchWorkflow, Task> func)
    {
        return await GetAndUpdateAsync(id, userId, concurrencyStamp, async entity =>
        {
            var workflow = GenerateWorkflow(entity);
            await func(entity, workflow).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    protected virtual async Task<EntityBatchWorkflow> GetWorkflowAsync(Guid id)
    {
        var entity = await GetEntityAsync(id, null).ConfigureAwait(false);
        return GenerateWorkflow(entity);
    }

    /// <summary>
    /// A new workflow is built on every call. ActivatorUtilities takes the entity and row
    /// repository as explicit arguments and resolves any other constructor parameters from the
    /// service provider, so the workflow's state comes from the entity it is given.
    /// </summary>
    protected virtual EntityBatchWorkflow GenerateWorkflow(EntityBatch entity)
    {
        return ActivatorUtilities.CreateInstance<EntityBatchWorkflow>(LazyServiceProvider, entity, RowRepository);
    }

    protected virtual async Task<EntityBatch> GetAndUpdateAsync(Guid id, string concurrencyStamp, Func<EntityBatch, Task> updater)
    {
        return await GetAndUpdateAsync(id, null, concurrencyStamp, updater).ConfigureAwait(false);
    }

    /// <summary>
    /// The order is load, run the updater, then save, and the same instance is returned. If the
    /// load or the updater throws, no save happens.
    /// </summary>
    protected virtual async Task<EntityBatch> GetAndUpdateAsync(Guid id, Guid? userId, string concurrencyStamp, Func<EntityBatch, Task> updater)
    {
        var entity = await GetEntityAsync(id, userId).ConfigureAwait(false);
        await updater(entity).ConfigureAwait(false);
        await UpdateAsync(entity, concurrencyStamp).ConfigureAwait(false);
        return entity;
    }

    protected virtual async Task<EntityBatch> UpdateAsync(EntityBatch entity, string concurrencyStamp)
    {
        // The caller's stamp is put on the entity before the save, so the repository's concurrency
        // check compares against the version the caller last saw rather than the one just loaded.
        entity.SetConcurrencyStampIfNotNull(concurrencyStamp);
        await Repository.UpdateAsync(entity).ConfigureAwait(false);
        return entity;
    }

    /// <summary>
    /// A null userId does a plain lookup by id. Otherwise the predicate also requires CreatorId to
    /// match, so another user's batch is not found. No caller in this class passes includeDetails,
    /// so it stays false.
    /// </summary>
    protected virtual async Task<EntityBatch> GetEntityAsync(Guid id, Guid? userId, bool includeDetails = false)
    {
        return userId == null
            ? await Repository.GetAsync(id, includeDetails).ConfigureAwait(false)
            : await Repository.GetAsync(x => x.Id == id && x.CreatorId == userId, includeDetails).ConfigureAwait(false);
    }
}
