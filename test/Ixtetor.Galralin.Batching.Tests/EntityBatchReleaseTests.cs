/*
 * Exercises the release workflow of an entity batch through Manager. Each test starts from a
 * parsed batch made by the base class, moves it through submission, acceptance and approval, and
 * then starts, schedules, rejects or cancels it. After each step it checks the batch fields, the
 * row statuses read back with GetRowStatusesAsync, and the change records left behind. The last
 * test shows that a rejected or cancelled batch refuses later actions with
 * EntityBatchInvalidStatusException.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.Batching.EntityBatches;

namespace Ixtetor.Galralin.Batching.Tests;

public class EntityBatchReleaseTests : BatchingTestBase
{
    [Fact]
    public async Task Submit_accept_approve_and_start_move_the_rows_and_record_each_transition()
    {
        var batch = await CreateParsedBatchAsync("A-1", "A-2");
        await Manager.SubmitAsync(batch.Id, UserId, null);
        var reviewerId = Guid.NewGuid();
        // The reviewer is a fresh id rather than UserId, so the test can tell that ReviewerId and
        // the accept record come from the AcceptAsync arguments and not from the submitter.
        batch = await Manager.AcceptAsync(batch.Id, reviewerId, "Reviewed", null);
        Assert.Equal(reviewerId, batch.ReviewerId);
        Assert.NotNull(batch.ReviewedTime);

        batch = await Manager.ApproveAsync(batch.Id, UserId, "Approved", null);
        Assert.Equal(UserId, batch.ApproverId);
        Assert.NotNull(batch.ApprovedTime);
        Assert.Equal("Approved", batch.StatusReason);
        // Approval moves every row to Approved along with the batch.
        Assert.All(await GetRowStatusesAsync(batch.Id), x => Assert.Equal(EntityBatchRowStatus.Approved, x));

        batch = await Manager.StartAsync(batch.Id, UserId, null);
        Assert.Equal(EntityBatchStatus.Waiting, batch.Status);
        Assert.All(await GetRowStatusesAsync(batch.Id), x => Assert.Equal(EntityBatchRowStatus.Queued, x));

        // Change records are read from the repository by batch id. The expected list begins with
        // the upload and parsing transitions that CreateParsedBatchAsync already caused, so the
        // four release steps bring the total to seven.
        var records = await Services.GetRequiredService<IEntityBatchChangeRecordRepository>().GetListAsync(x => x.EntityBatchId == batch.Id);
        Assert.Equal(
            new[]
            {
                (EntityBatchStatus.Unspecified, EntityBatchStatus.Uploaded),
                (EntityBatchStatus.Uploaded, EntityBatchStatus.Parsing),
                (EntityBatchStatus.Parsing, EntityBatchStatus.ParsingSucceed),
                (EntityBatchStatus.ParsingSucceed, EntityBatchStatus.Submitted),
                (EntityBatchStatus.Submitted, EntityBatchStatus.Accepted),
                (EntityBatchStatus.Accepted, EntityBatchStatus.Approved),
                (EntityBatchStatus.Approved, EntityBatchStatus.Waiting)
            },
            records.Select(x => (x.OldStatus, x.NewStatus)));
        // Record n carries batch version n, and after seven transitions the batch itself is at
        // version 7.
        Assert.Equal(Enumerable.Range(0, 7), records.Select(x => x.EntityBatchVersion));
        Assert.Equal(7, batch.EntityVersion);
        // Index 4 is the Submitted to Accepted transition, so it holds the reviewer id and reason
        // given to AcceptAsync.
        Assert.Equal((reviewerId, "Reviewed"), (records[4].UserId, records[4].Reason));
        // Index 6 is the Approved to Waiting record written by StartAsync.
        Assert.Equal(UserId, records[6].UserId);
    }

    [Fact]
    public async Task Schedule_queues_the_rows_and_the_batch_waits_for_its_time()
    {
        var batch = await CreateParsedBatchAsync("A-1");
        // Setting the schedule an hour ahead lets the batch reach Waiting through ScheduleAsync
        // without being due yet.
        batch.ScheduleTime = DateTime.UtcNow.AddHours(1);
        await Manager.SubmitAsync(batch.Id, UserId, null);
        await Manager.AcceptAsync(batch.Id, UserId, null, null);
        await Manager.ApproveAsync(batch.Id, UserId, null, null);

        batch = await Manager.ScheduleAsync(batch.Id, UserId, null);
        Assert.Equal(EntityBatchStatus.Waiting, batch.Status);
        Assert.All(await GetRowStatusesAsync(batch.Id), x => Assert.Equal(EntityBatchRowStatus.Queued, x));
        // While its schedule time lies in the future, the waiting query leaves this batch out even
        // though its status is Waiting.
        Assert.DoesNotContain(await Batches.GetWaitingAsync(0), x => x.Id == batch.Id);

        // Moving the same batch's schedule time a minute into the past makes it due, so the same
        // query now includes it.
        batch.ScheduleTime = DateTime.UtcNow.AddMinutes(-1);
        Assert.Contains(await Batches.GetWaitingAsync(0), x => x.Id == batch.Id);
    }

    [Fact]
    public async Task Reject_and_cancel_shut_the_batch_down_and_a_refused_action_throws()
    {
        var rejected = await CreateParsedBatchAsync("A-1");
        await Manager.SubmitAsync(rejected.Id, UserId, null);
        // Rejection is allowed straight after submission, with no acceptance first, and the reason
        // becomes StatusReason.
        rejected = await Manager.RejectAsync(rejected.Id, UserId, "Wrong prices", null);
        Assert.Equal((EntityBatchStatus.Rejected, "Wrong prices"), (rejected.Status, rejected.StatusReason));

        var cancelled = await CreateParsedBatchAsync("A-2");
        await Manager.SubmitAsync(cancelled.Id, UserId, null);
        await Manager.AcceptAsync(cancelled.Id, UserId, null, null);
        // Cancellation is allowed after acceptance and also records its reason.
        cancelled = await Manager.CancelAsync(cancelled.Id, UserId, "Not needed", null);
        Assert.Equal((EntityBatchStatus.Cancelled, "Not needed"), (cancelled.Status, cancelled.StatusReason));

        // The exception names the batch, the status that refused the action, and the action as the
        // string "Start".
        var exception = await Assert.ThrowsAsync<EntityBatchInvalidStatusException>(() => Manager.StartAsync(rejected.Id, UserId, null));
        Assert.Equal((rejected.Id, EntityBatchStatus.Rejected, "Start"), (exception.Id, exception.Status, exception.Action));
        await Assert.ThrowsAsync<EntityBatchInvalidStatusException>(() => Manager.ImportAsync(cancelled.Id, UserId, "again.csv", "token", null));
        // The refused import leaves the cancelled batch in its Cancelled status.
        Assert.Equal(EntityBatchStatus.Cancelled, (await Batches.GetAsync(cancelled.Id)).Status);
    }
}
