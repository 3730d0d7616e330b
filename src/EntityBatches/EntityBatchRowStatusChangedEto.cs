/*
 * Carries a row's id with its status and reason before and after a change.
 */
using System;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchRowStatusChangedEto
{
    public Guid Id { get; set; }

    public EntityBatchRowStatus OldStatus { get; set; }

    public string OldReason { get; set; }

    public EntityBatchRowStatus Status { get; set; }

    public string Reason { get; set; }
}
