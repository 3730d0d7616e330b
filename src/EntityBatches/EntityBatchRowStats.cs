/*
 * Per-status row counts for one batch, keyed by Id, with Processed derived from the pending
 * counters and a ToString that lists every counter.
 */
using System;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchRowStats
{
    public Guid Id { get; set; }

    public int Total { get; set; }
    public int Unspecified { get; set; }
    public int Approved { get; set; }
    public int Queued { get; set; }
    public int InProgress { get; set; }
    public int Cancelled { get; set; }

    public int Invalid { get; set; }

    public int Succeed { get; set; }

    public int Failed { get; set; }

    /// <summary>
    /// Cancelled, Invalid, Succeed and Failed are not subtracted, so they count as processed.
    /// Example: Total 10, Queued 2, InProgress 1 and the rest 0 gives 10 - 3 = 7.
    /// </summary>
    public int Processed => Total - (Unspecified + Approved + InProgress + Queued);

    public override string ToString()
    {
        return
            $"Total: {Total}, Unspecified: {Unspecified}, Approved: {Approved}, Queued: {Queued}, InProgress: {InProgress}, Cancelled: {Cancelled}, Invalid: {Invalid}, Succeed: {Succeed}, Failed: {Failed}";
    }
}
