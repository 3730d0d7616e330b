/*
 * Covers the intake part of the workflow: import, parse and the two ways of completing a parse (a
 * token for an invalid-rows file, or row counts by status). It also covers the operations limited
 * to the batch's creator, and the rules of Update. One test switches the scheduling global feature
 * on and off around a single call; that feature is shared by the whole process.
 */
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.Example.Products;
using Ixtetor.Galralin.Batching.GlobalFeatures;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.GlobalFeatures;

namespace Ixtetor.Galralin.Batching.Tests;

public class EntityBatchIntakeTests : BatchingTestBase
{
    [Fact]
    public async Task Import_parse_and_complete_parse_by_token_or_by_row_counts()
    {
        var parsed = await CreateParsedBatchAsync("A-1");
        // Completing with no invalid counts gives ParsingSucceed. The file name and token from the
        // import are kept.
        Assert.Equal(EntityBatchStatus.ParsingSucceed, parsed.Status);
        Assert.Equal("products.csv", parsed.FileName);
        Assert.Equal("file-token", parsed.FileToken);

        var byToken = await CreateParsingBatchAsync();
        // A token marks the batch Invalid and is stored for the later invalid-rows export.
        byToken = await Manager.CompleteParseAsync(byToken.Id, UserId, "invalid-rows", null);
        Assert.Equal(EntityBatchStatus.Invalid, byToken.Status);
        Assert.Equal("invalid-rows", byToken.GetInvalidRowsToken());

        var unparsed = await CreateDraftBatchAsync();
        await Manager.ImportAsync(unparsed.Id, UserId, "products.csv", "file-token", null);
        // CompleteParse is accepted straight after Import, without a ParseAsync call first.
        unparsed = await Manager.CompleteParseAsync(unparsed.Id, UserId, "invalid-rows", null);
        Assert.Equal(EntityBatchStatus.Invalid, unparsed.Status);
        Assert.Equal("invalid-rows", unparsed.GetInvalidRowsToken());

        var byCounts = await CreateParsingBatchAsync();
        var invalidRow = new ProductBatchRow(Guid.NewGuid(), byCounts.Id, "A-2", "Lamp", 0m);
        invalidRow.SetStatus(EntityBatchRowStatus.Invalid, "No price");
        await Rows.InsertAsync(invalidRow);
        await Rows.InsertAsync(new ProductBatchRow(Guid.NewGuid(), byCounts.Id, "A-3", "Chair", 1m));
        // The counts match the two rows inserted above: one Created, one Invalid. A non-zero
        // Invalid count alone is enough for the Invalid status, with no token stored.
        byCounts = await Manager.CompleteParseAsync(byCounts.Id, UserId,
            new Dictionary<EntityBatchRowStatus, int> { [EntityBatchRowStatus.Created] = 1, [EntityBatchRowStatus.Invalid] = 1 }, null);
        Assert.Equal(EntityBatchStatus.Invalid, byCounts.Status);
        Assert.Null(byCounts.GetInvalidRowsToken());
        // The invalid row comes back with the reason it was given before insertion.
        Assert.Equal(new[] { "No price" }, (await Rows.GetInvalidRowsAsync(byCounts.Id)).Select(x => x.StatusReason));
    }

    [Fact]
    public async Task ClearData_Parse_and_Update_are_only_for_the_creator()
    {
        var batch = await CreateParsedBatchAsync("A-1");
        var otherUserId = Guid.NewGuid();
        // Another user gets EntityNotFoundException, the same as for a missing batch, rather than
        // a permission error.
        await Assert.ThrowsAsync<EntityNotFoundException>(() => Manager.ClearDataAsync(batch.Id, otherUserId, null));
        await Assert.ThrowsAsync<EntityNotFoundException>(() => Manager.ParseAsync(batch.Id, otherUserId, null));
        await Assert.ThrowsAsync<EntityNotFoundException>(() => Manager.UpdateAsync(batch.Id, otherUserId, "Name", "Description", null, null));

        // Clearing resets the status to Unspecified and deletes the batch's rows.
        batch = await Manager.ClearDataAsync(batch.Id, UserId, null);
        Assert.Equal(EntityBatchStatus.Unspecified, batch.Status);
        Assert.Empty(await Rows.GetRowsAsync(batch.Id));
    }

    [Fact]
    public async Task Update_is_only_for_drafts_and_keeps_the_schedule_unless_scheduling_is_on()
    {
        var draft = await CreateDraftBatchAsync();
        var scheduleTime = DateTime.UtcNow.AddHours(1);
        // While the scheduling feature is off, the name and description change but the schedule
        // time is dropped.
        draft = await Manager.UpdateAsync(draft.Id, UserId, "Renamed", "Described again", scheduleTime, null);
        Assert.Equal("Renamed", draft.Name);
        Assert.Equal("Described again", draft.Description);
        Assert.Null(draft.ScheduleTime);

        // The feature flag is process-wide. The finally block turns it off again even if the
        // update throws, so later tests still see it off.
        GlobalFeatureManager.Instance.Enable<EntityBatchSchedulingFeature>();
        try
        {
            draft = await Manager.UpdateAsync(draft.Id, UserId, "Renamed", "Described again", scheduleTime, null);
        }
        finally
        {
            GlobalFeatureManager.Instance.Disable<EntityBatchSchedulingFeature>();
        }

        Assert.Equal(scheduleTime, draft.ScheduleTime);

        var parsed = await CreateParsedBatchAsync("A-1");
        // A parsed batch is no longer a draft, so Update throws and reports the action it refused.
        var exception = await Assert.ThrowsAsync<EntityBatchInvalidStatusException>(() =>
            Manager.UpdateAsync(parsed.Id, UserId, "Renamed", "Described again", null, null));
        Assert.Equal("Update", exception.Action);
        // The stored batch keeps the name it was created with, so the refused update changed
        // nothing.
        Assert.Equal("Products", (await Batches.GetAsync(parsed.Id)).Name);
    }
}
