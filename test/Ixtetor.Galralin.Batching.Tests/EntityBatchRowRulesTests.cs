/*
 * Checks the row-level rules of entity batches directly, without the service container. These are
 * the statistics helpers that classify a run as completed, partly successful or all failed, the
 * invalid-status check on a row, and the row status methods with the events they raise. Rows come
 * from NewRow, which builds a ProductBatchRow with fixed values.
 */
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.Example.Products;

namespace Ixtetor.Galralin.Batching.Tests;

public class EntityBatchRowRulesTests
{
    [Fact]
    public void Stats_tell_partial_all_failed_and_incomplete_runs()
    {
        // All four rows have a final outcome (2 succeeded, 1 failed, 1 cancelled), so the run is
        // completed; the mix of outcomes makes it partial rather than all success.
        var partial = new EntityBatchRowStats { Total = 4, Succeed = 2, Failed = 1, Cancelled = 1 };
        Assert.True(partial.IsCompleted());
        Assert.True(partial.IsPartiallySuccess());
        Assert.False(partial.IsAllSuccess());

        var allFailed = new EntityBatchRowStats { Total = 2, Failed = 2 };
        Assert.True(allFailed.IsAllFailed());
        Assert.False(allFailed.IsPartiallySuccess());

        // Processed comes out as 1 because only the succeeded row counts here. The approved,
        // queued and in-progress rows keep the run incomplete, so it is not partly successful
        // either.
        var incomplete = new EntityBatchRowStats { Total = 4, Succeed = 1, Approved = 1, Queued = 1, InProgress = 1 };
        Assert.Equal(1, incomplete.Processed);
        Assert.False(incomplete.IsCompleted());
        Assert.False(incomplete.IsPartiallySuccess());
        // IsCompleted accepts a null stats object and answers false.
        Assert.False(((EntityBatchRowStats)null).IsCompleted());
    }

    [Fact]
    public void A_row_is_invalid_when_its_status_carries_one_of_the_invalid_flags()
    {
        var row = NewRow();
        // Interrupted counts as invalid, while the plain ProcessingFailed status checked next does
        // not.
        row.SetStatus(EntityBatchRowStatus.Interrupted);
        Assert.True(row.IsInvalid());
        row.SetStatus(EntityBatchRowStatus.ProcessingFailed);
        Assert.False(row.IsInvalid());
    }

    [Fact]
    public void Row_status_methods_record_the_outcome_and_raise_an_event_each()
    {
        var row = NewRow();
        row.Failed("Duplicate", "Catalog:DuplicateSku", "{}");
        Assert.Equal((EntityBatchRowStatus.ProcessingFailed, "Duplicate", "Catalog:DuplicateSku", "{}"), (row.Status, row.StatusReason, row.ErrorCode, row.ExceptionData));

        // Calling Failed without a code or exception data clears the values left by the previous
        // failure.
        row.Failed("Again");
        Assert.Null(row.ErrorCode);
        Assert.Null(row.ExceptionData);

        row.Succeed();
        Assert.Equal((EntityBatchRowStatus.ProcessingSucceededCreated, null), (row.Status, row.StatusReason));

        row.SetInvalid("Bad data");
        Assert.Equal(EntityBatchRowStatus.ProcessingFailedInvalidData, row.Status);

        // The four calls (two Failed, one Succeed, one SetInvalid) raise one event each. The last
        // event pairs the old status and reason with the new ones.
        var events = row.GetDistributedEvents().Cast<EntityBatchRowStatusChangedEto>().ToList();
        Assert.Equal(4, events.Count);
        Assert.Equal((EntityBatchRowStatus.ProcessingSucceededCreated, null, EntityBatchRowStatus.ProcessingFailedInvalidData, "Bad data"),
            (events[3].OldStatus, events[3].OldReason, events[3].Status, events[3].Reason));
    }

    [Fact]
    public void TrySetEntityBatchId_sets_the_id_that_has_no_public_setter()
    {
        var row = NewRow();
        var entityBatchId = Guid.NewGuid();
        EntityBatchHelper.TrySetEntityBatchId(row, entityBatchId);
        Assert.Equal(entityBatchId, row.EntityBatchId);
    }

    private static ProductBatchRow NewRow()
    {
        return new ProductBatchRow(Guid.NewGuid(), Guid.NewGuid(), "A-1", "Lamp", 1m);
    }
}
