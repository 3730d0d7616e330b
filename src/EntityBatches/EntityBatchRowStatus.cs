using System;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>
/// One bit a status, so that several can be tested at once.
/// </summary>
[Flags]
public enum EntityBatchRowStatus
{
    Created = 0,
    Approved = 1 << 0,
    Queued = 1 << 1,
    Processing = 1 << 2,
    ProcessingSucceededCreated = 1 << 3,
    ProcessingFailed = 1 << 4,
    ProcessingFailedInvalidData = 1 << 5,
    Invalid = 1 << 6,
    Canceled = 1 << 7,
    Error = 1 << 8,
    FinishError = 1 << 9,
    Interrupted = 1 << 10,
    Ignored = 1 << 11
}
