/*
 * Aggregate root for one tenant-scoped batch of rows of a named entity, carrying audit and version
 * data through its base type and interfaces. The constructors validate names, description and
 * optional file details. After that, status changes go through SetStatus, which queues a
 * status-changed distributed event, and file and invalid-rows token updates go through SetFile and
 * the extra-property helpers. Approval, review, schedule and completion fields have public setters
 * and no checks.
 */
using JetBrains.Annotations;
using System;
using Ixtetor.Galralin.Auditing;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Entities.Auditing;
using Ixtetor.Galralin.MultiTenancy;
using Ixtetor.Galralin.Data;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatch : FullAuditedAggregateRoot<Guid>, IEntityBatch, IHasEntityVersion, IMultiTenant
{
    /// <summary>
    /// Key of the extra property that holds the invalid-rows token; GetInvalidRowsToken and
    /// SetInvalidRowsToken both read and write under it.
    /// </summary>
    public const string InvalidRowsTokenPropertyName = "InvalidRowsToken";
    
    public virtual Guid? TenantId { get; protected set; }
    
    public virtual int EntityVersion { get; protected set; }
    
    public virtual string EntityName { get; protected set; }

    public virtual string RowTypeName { get; protected set; }
    
    public virtual string Name { get; protected internal set; }
    
    public virtual string Description { get; protected internal set; }
    
    public virtual string StatusReason { get; protected set; }
    
    public virtual EntityBatchStatus Status { get; protected set; }
    
    public virtual string FileToken { get; protected set; }
    
    public virtual string FileName { get; protected set; }

    public virtual bool IsCompleted { get; set; }

    public virtual DateTime? ScheduleTime { get; set; }

    public virtual Guid? ApproverId { get; set; }

    public virtual DateTime? ApprovedTime { get; set; }

    public virtual Guid? ReviewerId { get; set; }

    public virtual DateTime? ReviewedTime { get; set; }

    /// <summary>
    /// Leaves every property at its default and runs none of the argument checks.
    /// </summary>
    protected EntityBatch()
    {
    }

    public EntityBatch(Guid id, string entityName, string rowTypeName, string name, string description) 
        : base(id)
    {
        // Each text argument must be non-blank and 2 to a maximum number of characters long (512
        // here, then 1024, 128 and 256); a failing check stops construction before any property is
        // set.
        Check.NotNullOrWhiteSpace(entityName, nameof(entityName));
        Check.Length(entityName, nameof(entityName), 512, 2);

        Check.NotNullOrWhiteSpace(rowTypeName, nameof(rowTypeName));
        Check.Length(rowTypeName, nameof(rowTypeName), 1024, 2);

        Check.NotNullOrWhiteSpace(name, nameof(name));
        Check.Length(name, nameof(name), 128, 2);

        Check.NotNullOrWhiteSpace(description, nameof(description));
        Check.Length(description, nameof(description), 256, 2);

        EntityName = entityName;
        RowTypeName = rowTypeName;
        Name = name;
        Description = description;
        Status = EntityBatchStatus.None;
    }

    /// <summary>
    /// Runs the five-argument checks first, so a batch with a file also starts at None and then
    /// also needs a token of 2–64 characters and a file name of 2–256 characters.
    /// </summary>
    public EntityBatch(Guid id, string entityName, string rowTypeName, string name, string description, string fileToken, string fileName)
        : this(id, entityName, rowTypeName, name, description)
    {
        Check.NotNullOrWhiteSpace(fileToken, nameof(fileToken));
        Check.Length(fileToken, nameof(fileToken), 64, 2);
        Check.NotNullOrWhiteSpace(fileName, nameof(fileName));
        Check.Length(fileName, nameof(fileName), 256, 2);

        FileToken = fileToken;
        FileName = fileName;
    }

    /// <summary>
    /// Saves the prior status and reason before overwriting them so the event carries both pairs;
    /// an event is added on every call, even when the status is unchanged, and a null reason
    /// replaces the old one.
    /// </summary>
    public virtual void SetStatus(EntityBatchStatus status, string reason = null)
    {
        var oldStatus = Status;
        var oldReason = StatusReason;

        Status = status;
        StatusReason = reason;

        AddDistributedEvent(new EntityBatchStatusChangedEto
        {
            Id = Id,
            OldStatus = oldStatus,
            OldReason = oldReason,
            Status = status,
            Reason = reason
        });
    }

    /// <summary>
    /// Applies the same limits as the file constructor, but this method takes the name first and
    /// the token second.
    /// </summary>
    public virtual void SetFile([NotNull] string fileName, [NotNull] string fileToken)
    {
        Check.NotNullOrWhiteSpace(fileToken, nameof(fileToken));
        Check.Length(fileToken, nameof(fileToken), 64, 2);
        Check.NotNullOrWhiteSpace(fileName, nameof(fileName));
        Check.Length(fileName, nameof(fileName), 256, 2);

        FileName = fileName;
        FileToken = fileToken;
    }

    public virtual string GetInvalidRowsToken() => this.GetProperty<string>(InvalidRowsTokenPropertyName);

    public virtual void SetInvalidRowsToken(string value) => this.SetProperty(InvalidRowsTokenPropertyName, value);
}
