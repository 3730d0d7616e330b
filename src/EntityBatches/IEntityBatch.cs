/*
 * Batch contract covering identity, version, file, schedule, review and approval fields. Status is
 * read-only here and changes only through SetStatus, which takes an optional reason.
 */
using System;
using Ixtetor.Galralin.Auditing;
using Ixtetor.Galralin.Domain.Entities;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public interface IEntityBatch : IEntity<Guid>, IHasEntityVersion
{
    string Name { get; }
    string Description { get; }
    string FileName { get; }
    string FileToken { get; }
    EntityBatchStatus Status { get; }
    string StatusReason { get; }
    DateTime? ScheduleTime { get; }
    Guid? ApproverId { get; set; }
    DateTime? ApprovedTime { get; set; }
  
    Guid? ReviewerId { get; set; }
    DateTime? ReviewedTime { get; set; }

    void SetStatus(EntityBatchStatus status, string reason = null);
}
