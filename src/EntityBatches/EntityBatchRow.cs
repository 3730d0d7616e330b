/*
 * EntityBatchRow is the tenant-scoped base for one row of an entity batch. It holds the row's
 * batch id, status, reason, error code and exception data. Every status change goes through
 * SetStatus, which raises a distributed event carrying both the old and the new values, and
 * SetInvalid, Failed and Succeed are shortcuts to it. The generic subclass only ties a row type to
 * the entity type it produces.
 */
using System;
using Ixtetor.Galralin;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Domain.Entities.Auditing;
using Ixtetor.Galralin.MultiTenancy;

namespace Ixtetor.Galralin.Batching.EntityBatches
{
    public abstract class EntityBatchRow<T> : EntityBatchRow, IEntityBatchRow<T>
        where T : class, IBatchingEntity
    {
        protected EntityBatchRow()
        {
        }
    }

    /// <summary>
    /// 实体批次表
    /// </summary>
    public abstract class EntityBatchRow : AuditedAggregateRoot<Guid>, IEntityBatchRow, IMultiTenant
    {

        public virtual Guid? TenantId { get; protected set; }

        public virtual Guid EntityBatchId { get; protected internal set; }


        public virtual string StatusReason { get; protected set; }

        public virtual EntityBatchRowStatus Status { get; protected set; }

        public virtual DateTime? ProcessedTime { get; set; }

        public virtual string ErrorCode { get; protected set; }

        public virtual string ExceptionData { get; protected set; }

        protected EntityBatchRow() { }
        /// <summary>
        /// The batch id is checked before it is stored, and a new row starts as Created.
        /// </summary>
        protected EntityBatchRow(Guid id, Guid entityBatchId) : base(id)
        {
            Check.NotDefaultOrNull<Guid>(entityBatchId, nameof(entityBatchId));

            EntityBatchId = entityBatchId;
            Status = EntityBatchRowStatus.Created;
        }


        /// <summary>
        /// Old values are captured before they are overwritten, so the event carries both old and
        /// new status and reason. A null reason replaces any earlier reason.
        /// </summary>
        public virtual void SetStatus(EntityBatchRowStatus status, string? reason = null)
        {
            var oldStatus = this.Status;
            var oldReason = this.StatusReason;

            this.Status = status;
            this.StatusReason = reason;

            this.AddDistributedEvent(new EntityBatchRowStatusChangedEto
            {
                Id = Id,
                OldStatus = oldStatus,
                OldReason = oldReason,
                Status = status,
                Reason = reason,
            });
        }

        public virtual void SetInvalid(string? reason)
        {
            this.SetStatus(EntityBatchRowStatus.ProcessingFailedInvalidData, reason);
        }

        /// <summary>
        /// ErrorCode and ExceptionData are set after SetStatus has built its event, so the event
        /// does not carry them.
        /// </summary>
        public virtual void Failed(string reason, string? errorCode = null, string? exceptionData = null)
        {
            this.SetStatus(EntityBatchRowStatus.ProcessingFailed, reason);
            this.ErrorCode = errorCode;
            this.ExceptionData = exceptionData;
        }

        public virtual void Succeed()
        {
            // Without a reason, the earlier reason is cleared, while ErrorCode and ExceptionData
            // keep their values.
            this.SetStatus(EntityBatchRowStatus.ProcessingSucceededCreated);
        }
    }
}
