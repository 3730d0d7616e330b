/*
 * Checks the action list that the manager permits for batches in several end and pending states,
 * and the DOT graph it renders of the workflow.
 */
using Ixtetor.Galralin.Batching.EntityBatches;

namespace Ixtetor.Galralin.Batching.Tests;

public class EntityBatchInspectionTests : BatchingTestBase
{
    [Fact]
    public async Task Permitted_actions_add_the_export_entries_of_the_status_and_the_graph_shows_the_workflow()
    {
        // Completing the parse with a token marks the batch Invalid.
        var invalid = await CreateParsingBatchAsync();
        await Manager.CompleteParseAsync(invalid.Id, UserId, "invalid-rows", null);
        var success = await CreateStartedBatchAsync("A-1");
        // The repeated SKU makes one of this batch's rows fail, so it ends partly processed,
        // unlike the single-row batch above.
        var partial = await CreateStartedBatchAsync("B-1", "B-1");
        // This processes the waiting batches, so the two started batches reach their final states
        // before their actions are read.
        await ProcessingService.ProcessWaitingAsync(0);

        Assert.Equal(new[] { "Export", "ExportInvalid", "Import", "Parse" }, (await Manager.GetPermittedActionsAsync(invalid.Id)).Order());
        Assert.Equal(new[] { "Export", "ExportAll" }, await Manager.GetPermittedActionsAsync(success.Id));
        Assert.Equal(new[] { "Export", "ExportAll", "ExportFailed" }, await Manager.GetPermittedActionsAsync(partial.Id));
        Assert.Equal(new[] { "Cancel", "Schedule", "Start" }, (await Manager.GetPermittedActionsAsync((await CreateApprovedBatchAsync()).Id)).Order());

        // The graph includes Waved although this batch completed, so it draws the whole workflow
        // rather than this batch's path.
        var graph = await Manager.GetDotGraphAsync(success.Id);
        Assert.StartsWith("digraph", graph);
        Assert.Contains("Waiting", graph);
        Assert.Contains("Waved", graph);
    }

    /// <summary>
    /// The batch is approved but never started; the comments are passed as null.
    /// </summary>
    private async Task<EntityBatch> CreateApprovedBatchAsync()
    {
        var batch = await CreateParsedBatchAsync("C-1");
        await Manager.SubmitAsync(batch.Id, UserId, null);
        await Manager.AcceptAsync(batch.Id, UserId, null, null);
        return await Manager.ApproveAsync(batch.Id, UserId, null, null);
    }
}
