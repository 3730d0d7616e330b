namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>
/// States of the batch workflow. The aliases name the same values from the callers' side: a new
/// batch is None (Draft while it may still be edited), a failed parse is Invalid, a fully
/// successful run Success and a partly successful one Partial.
/// </summary>
public enum EntityBatchStatus
{
    Unspecified,
    Uploaded,
    Parsing,
    ParsingFailed,
    ParsingSucceed,
    Submitted,
    Underway,
    Accepted,
    Approved,
    Waiting,
    ShutDown,
    Rejected,
    Cancelled,
    Stopped,
    Completed,
    Waved,
    Failed,

    None = Unspecified,
    Draft = Unspecified,
    Invalid = ParsingFailed,
    Success = Completed,
    Partial = Waved
}
