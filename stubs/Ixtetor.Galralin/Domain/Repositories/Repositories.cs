// Stand-in for the Galralin framework, which no registry serves. The in-memory repository stands in
// for the database: one list per entity type in a singleton store.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.Auditing;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Entities.Auditing;
using Ixtetor.Galralin.EventBus.Distributed;
using Ixtetor.Galralin.Timing;
using Ixtetor.Galralin.Users;

namespace Ixtetor.Galralin.Domain.Repositories;

public interface IRepository
{
}

public interface IRepository<TEntity, TKey> : IRepository
    where TEntity : class, IEntity<TKey>
{
    /// <summary>
    /// Throws an EntityNotFoundException when there is no such entity.
    /// </summary>
    Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Throws an EntityNotFoundException when no entity matches.
    /// </summary>
    Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default);

    Task<TEntity> InsertAsync(TEntity entity, CancellationToken cancellationToken = default);

    Task<TEntity> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default);
}

public static class RepositoryExtensions
{
    /// <summary>
    /// Nothing is tracked in memory, so the returned disposable has nothing to restore.
    /// </summary>
    public static IDisposable DisableTracking(this IRepository repository)
    {
        return new NothingToRestore();
    }

    private sealed class NothingToRestore : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

public class InMemoryDataStore
{
    private readonly ConcurrentDictionary<Type, object> _sets = new ConcurrentDictionary<Type, object>();

    /// <summary>
    /// Lock the list while reading or changing it.
    /// </summary>
    public List<TEntity> Set<TEntity>()
    {
        return (List<TEntity>)_sets.GetOrAdd(typeof(TEntity), _ => new List<TEntity>());
    }
}

public abstract class InMemoryRepository<TEntity, TKey> : IRepository<TEntity, TKey>
    where TEntity : class, IEntity<TKey>
{
    public IServiceProvider LazyServiceProvider { get; set; }

    protected IClock Clock => LazyServiceProvider.GetRequiredService<IClock>();

    protected List<TEntity> Entities => LazyServiceProvider.GetRequiredService<InMemoryDataStore>().Set<TEntity>();

    /// <summary>
    /// A snapshot of the stored entities for queries; the entities themselves are the stored ones.
    /// </summary>
    protected IQueryable<TEntity> GetQueryable()
    {
        var entities = Entities;
        lock (entities)
        {
            return entities.ToList().AsQueryable();
        }
    }

    public virtual Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        return GetAsync(x => x.Id.Equals(id), includeDetails, cancellationToken);
    }

    public virtual Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(GetQueryable().FirstOrDefault(predicate) ?? throw new EntityNotFoundException(typeof(TEntity)));
    }

    public virtual Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(GetQueryable().Where(predicate).ToList());
    }

    public virtual async Task<TEntity> InsertAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        if (entity is Entity<Guid> guidEntity && guidEntity.Id == Guid.Empty)
        {
            ObjectHelper.TrySetProperty(guidEntity, x => x.Id, Guid.NewGuid);
        }

        if (entity is AuditedAggregateRoot<TKey> audited)
        {
            audited.CreationTime = Clock.Now;
            audited.CreatorId = LazyServiceProvider.GetRequiredService<ICurrentUser>().Id;
        }

        var entities = Entities;
        lock (entities)
        {
            entities.Add(entity);
        }

        await PublishDistributedEventsAsync(entity).ConfigureAwait(false);
        return entity;
    }

    public virtual async Task<TEntity> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        if (entity is AuditedAggregateRoot<TKey> audited)
        {
            audited.LastModificationTime = Clock.Now;
        }

        if (entity is IHasEntityVersion versioned)
        {
            ObjectHelper.TrySetProperty(versioned, x => x.EntityVersion, () => versioned.EntityVersion + 1);
        }

        await PublishDistributedEventsAsync(entity).ConfigureAwait(false);
        return entity;
    }

    protected virtual async Task PublishDistributedEventsAsync(TEntity entity)
    {
        if (entity is not AggregateRoot<TKey> aggregateRoot)
        {
            return;
        }

        var events = aggregateRoot.GetDistributedEvents();
        aggregateRoot.ClearDistributedEvents();
        var eventBus = LazyServiceProvider.GetRequiredService<IDistributedEventBus>();
        foreach (var eventData in events)
        {
            await eventBus.PublishAsync(eventData.GetType(), eventData).ConfigureAwait(false);
        }
    }
}
