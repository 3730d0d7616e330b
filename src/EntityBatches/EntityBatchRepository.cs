// Stand-in persistence: the module's batch repository on the framework stand-in's in-memory store,
// in place of a database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchRepository : InMemoryRepository<EntityBatch, Guid>, IEntityBatchRepository, ITransientDependency
{
    /// <summary>
    /// Loads the whole batch only to read its FileToken.
    /// </summary>
    public virtual async Task<string> GetFileTokenAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return (await GetAsync(id, cancellationToken: cancellationToken).ConfigureAwait(false)).FileToken;
    }

    /// <summary>
    /// Waiting, not completed, and not scheduled for later.
    /// </summary>
    public virtual Task<List<EntityBatch>> GetWaitingAsync(int maxRowSize, CancellationToken cancellationToken = default)
    {
        // Now is read once, so every batch is compared with the same instant; a batch scheduled
        // exactly at that instant is included.
        var now = Clock.Now;
        return Task.FromResult(Limit(GetQueryable()
            .Where(x => x.Status == EntityBatchStatus.Waiting && !x.IsCompleted && (x.ScheduleTime == null || x.ScheduleTime <= now)), maxRowSize));
    }

    /// <summary>
    /// Cancelled or Stopped batches that are not yet completed, limited as in Limit.
    /// </summary>
    public virtual Task<List<EntityBatch>> GetInterruptedAsync(int maxRowSize, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(Limit(GetQueryable()
            .Where(x => (x.Status == EntityBatchStatus.Cancelled || x.Status == EntityBatchStatus.Stopped) && !x.IsCompleted), maxRowSize));
    }

    public virtual Task<List<EntityBatch>> GetNotCompletedByIdsAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default)
    {
        // Repeated ids collapse in the set, so each matching batch comes back once.
        var idSet = ids.ToHashSet();
        return Task.FromResult(GetQueryable().Where(x => idSet.Contains(x.Id) && !x.IsCompleted).ToList());
    }

    public virtual async Task<List<Guid>> GetNotCompletedIdsByIdsAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default)
    {
        return (await GetNotCompletedByIdsAsync(ids, cancellationToken).ConfigureAwait(false)).Select(x => x.Id).ToList();
    }

    public virtual Task<long> GetCountAsync(
        string filterText = null,
        string entityName = null, string name = null,
        EntityBatchStatus? status = null,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult((long)ApplyFilter(GetQueryable(), filterText, entityName, name, status).Count());
    }

    public virtual Task<List<EntityBatch>> GetListAsync(
        string filterText = null,
        string entityName = null, string name = null,
        EntityBatchStatus? status = null,
        string sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        // With no sorting string the newest batches come first (CreationTime desc); a given string
        // goes to Dynamic LINQ as is. Sorting comes before paging, so skipCount 20 with
        // maxResultCount 10 gives the 21st to 30th batches in that order.
        return Task.FromResult(ApplyFilter(GetQueryable(), filterText, entityName, name, status)
            .OrderBy(sorting.IsNullOrWhiteSpace() ? nameof(EntityBatch.CreationTime) + " desc" : sorting)
            .Skip(skipCount)
            .Take(maxResultCount)
            .ToList());
    }

    protected virtual IQueryable<EntityBatch> ApplyFilter(
        IQueryable<EntityBatch> query,
        string filterText,
        string entityName,
        string name,
        EntityBatchStatus? status)
    {
        // filterText is a substring test on name, description or entity name, while entityName and
        // name must match exactly; a blank argument or a null status turns its filter off.
        return query
            .Where(x => filterText.IsNullOrWhiteSpace() ||
                        (x.Name != null && x.Name.Contains(filterText)) ||
                        (x.Description != null && x.Description.Contains(filterText)) ||
                        (x.EntityName != null && x.EntityName.Contains(filterText)))
            .Where(x => entityName.IsNullOrWhiteSpace() || x.EntityName == entityName)
            .Where(x => name.IsNullOrWhiteSpace() || x.Name == name)
            .Where(x => status == null || x.Status == status);
    }

    /// <summary>
    /// Zero or less takes every match.
    /// </summary>
    protected virtual List<EntityBatch> Limit(IQueryable<EntityBatch> query, int maxRowSize)
    {
        // With maxRowSize 100 and 250 matches the first 100 come back, and with 0 all 250; no
        // ordering is applied, so which batches are taken follows the store's order.
        return (maxRowSize > 0 ? query.Take(maxRowSize) : query).ToList();
    }
}
