using System;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>
/// Contract for row entities managed by items-based entity batches. All portal-specific row fields — key columns,
/// payload, audit — live on the consuming entity, not here. The framework base type
/// <see cref="EntityBatchRow"/> only owns the columns every row shares: parent id, status, reason, and processing
/// outcome.
/// </summary>
public interface IEntityBatchRow
{
    /// <summary>The parent batch this row belongs to.</summary>
    Guid EntityBatchId { get; }

    /// <summary>Current lifecycle status — Pending → InProgress → Completed / Failed / Cancelled.</summary>
    EntityBatchRowStatus Status { get; }

    /// <summary>
    /// Optional reason text. On Pending rows: an "excluded" note when set by consumer upload. On Completed rows:
    /// an informational note when set (e.g. duplicate-skipped). On Failed rows: the localized failure message.
    /// </summary>
    string StatusReason { get; }

    /// <summary>UTC time the row reached its terminal status — null until then.</summary>
    DateTime? ProcessedTime { get; }

    /// <summary>Portal-supplied error code, populated on Failed rows.</summary>
    string ErrorCode { get; }

    /// <summary>Flattened diagnostic info (exception type, message, stack trace), populated on Failed rows.</summary>
    string ExceptionData { get; }
}

/// <summary>
/// A row whose processing creates a T.
/// </summary>
public interface IEntityBatchRow<T> : IEntityBatchRow
    where T : class, IBatchingEntity
{
}
