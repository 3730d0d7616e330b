/*
 * Carries a batch's id with its status and reason before and after a change.
 */
using System;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchStatusChangedEto
{
    public Guid Id { get; set; }

    public EntityBatchStatus OldStatus { get; set; }

    public string OldReason { get; set; }

    public EntityBatchStatus Status { get; set; }

    public string Reason { get; set; }
}
