using System;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>
/// An action that the batch's status does not permit.
/// </summary>
public class EntityBatchInvalidStatusException : GalralinException
{
    public Guid Id { get; }

    public EntityBatchStatus Status { get; }

    public string Action { get; }

    public EntityBatchInvalidStatusException(Guid id, EntityBatchStatus status, string action)
        : base($"Entity batch {id} in status {status} does not permit the action {action}.")
    {
        Id = id;
        Status = status;
        Action = action;
    }
}
