/*
 * Plain record of one status transition of an entity batch: the batch id, old and new status,
 * reason, acting user and the batch version at that moment. The constructor copies its arguments
 * without any checks, and it does not set Id, TenantId or CreationTime.
 */
using System;
using JetBrains.Annotations;
using Ixtetor.Galralin.Auditing;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.MultiTenancy;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchChangeRecord : Entity<Guid>, IHasCreationTime, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }
    
    public virtual Guid EntityBatchId { get; protected set; }
    
    public virtual EntityBatchStatus OldStatus { get; protected set; }
    
    public virtual EntityBatchStatus NewStatus { get; protected set; }
    
    public virtual string Reason { get; protected set; }
    
    public virtual Guid? UserId { get; protected set; }
    
    public virtual int EntityBatchVersion { get; protected set; }
    
    public virtual DateTime CreationTime { get; set; }

    /// <summary>
    /// Sets nothing, so every property keeps its default value.
    /// </summary>
    protected EntityBatchChangeRecord()
    {
    }
    
    public EntityBatchChangeRecord(
        Guid entityBatchId, 
        EntityBatchStatus oldStatus, 
        EntityBatchStatus newStatus, 
        string reason,
        Guid? userId, 
        int entityBatchVersion)
    {
        EntityBatchId = entityBatchId;
        OldStatus = oldStatus;
        NewStatus = newStatus;
        Reason = reason;
        UserId = userId;
        EntityBatchVersion = entityBatchVersion;
    }
}
