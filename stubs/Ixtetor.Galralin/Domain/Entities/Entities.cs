// Stand-in for the Galralin framework, which no registry serves.
using System;
using System.Collections.Generic;
using Ixtetor.Galralin.Auditing;
using Ixtetor.Galralin.Data;

namespace Ixtetor.Galralin.Domain.Entities
{
    public interface IEntity<TKey>
    {
        TKey Id { get; }
    }

    public abstract class Entity<TKey> : IEntity<TKey>
    {
        public virtual TKey Id { get; protected set; }

        protected Entity()
        {
        }

        protected Entity(TKey id)
        {
            Id = id;
        }
    }

    /// <summary>
    /// Collects distributed events until a repository saves the aggregate and sends them.
    /// </summary>
    public abstract class AggregateRoot<TKey> : Entity<TKey>, IHasExtraProperties
    {
        private readonly List<object> _distributedEvents = new List<object>();

        public virtual Dictionary<string, object> ExtraProperties { get; protected set; } = new Dictionary<string, object>();

        public virtual string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");

        protected AggregateRoot()
        {
        }

        protected AggregateRoot(TKey id)
            : base(id)
        {
        }

        public virtual void SetConcurrencyStampIfNotNull(string concurrencyStamp)
        {
            if (concurrencyStamp != null)
            {
                ConcurrencyStamp = concurrencyStamp;
            }
        }

        protected virtual void AddDistributedEvent(object eventData)
        {
            _distributedEvents.Add(eventData);
        }

        public virtual IReadOnlyCollection<object> GetDistributedEvents()
        {
            return _distributedEvents.ToArray();
        }

        public virtual void ClearDistributedEvents()
        {
            _distributedEvents.Clear();
        }
    }

    public class EntityNotFoundException : GalralinException
    {
        public EntityNotFoundException(Type entityType)
            : base($"There is no such an entity of type {entityType.FullName}.")
        {
        }
    }
}

namespace Ixtetor.Galralin.Domain.Entities.Auditing
{
    /// <summary>
    /// The repository sets CreationTime and CreatorId on insert and LastModificationTime on update.
    /// </summary>
    public abstract class AuditedAggregateRoot<TKey> : AggregateRoot<TKey>, IHasCreationTime
    {
        public virtual DateTime CreationTime { get; set; }

        public virtual Guid? CreatorId { get; set; }

        public virtual DateTime? LastModificationTime { get; set; }

        protected AuditedAggregateRoot()
        {
        }

        protected AuditedAggregateRoot(TKey id)
            : base(id)
        {
        }
    }

    public abstract class FullAuditedAggregateRoot<TKey> : AuditedAggregateRoot<TKey>
    {
        protected FullAuditedAggregateRoot()
        {
        }

        protected FullAuditedAggregateRoot(TKey id)
            : base(id)
        {
        }
    }
}
