/*
 * Drives EntityBatchesProcessingService one sweep at a time: waiting batches, interrupted ones and
 * completed ones. It then checks batch statuses, row results, saved products and completion
 * events. A handler registered as a singleton records each EntityBatchCompletedEto that the
 * application publishes, and a zero in-progress lease makes rows left in Processing count as
 * abandoned right away.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.Example.Products;
using Ixtetor.Galralin.EventBus.Distributed;

namespace Ixtetor.Galralin.Batching.Tests;

/// <summary>
/// Drives the processing service as the workers do, one step at a time.
/// </summary>
public class EntityBatchProcessingTests : BatchingTestBase
{
    /// <summary>
    /// The recorder collects the events in the order it handles them, which the first test checks
    /// against the batches' creation order.
    /// </summary>
    private class CompletedEventRecorder : IDistributedEventHandler<EntityBatchCompletedEto>
    {
        public List<EntityBatchCompletedEto> Events { get; } = new List<EntityBatchCompletedEto>();

        public Task HandleEventAsync(EntityBatchCompletedEto eventData)
        {
            Events.Add(eventData);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so each test has its own recorder and its own
    /// list of events.
    /// </summary>
    private readonly CompletedEventRecorder _completedEvents = new CompletedEventRecorder();

    protected override void ConfigureServices(IServiceCollection services)
    {
        // Registering this very instance lets the test read the events that the application's
        // event bus delivered.
        services.AddSingleton<IDistributedEventHandler<EntityBatchCompletedEto>>(_completedEvents);
        // Every row still Processing when a batch is taken up counts as abandoned.
        services.Configure<EntityBatchOptions>(options => options.InProgressLeaseDuration = TimeSpan.Zero);
    }

    [Fact]
    public async Task A_waiting_batch_ends_by_its_rows_and_a_failed_row_keeps_its_localized_reason()
    {
        var completed = await CreateStartedBatchAsync("A-1");
        // B-1 appears twice, so the second B-1 row fails. The later batch "failed" reuses B-2,
        // which this batch has already saved.
        var partial = await CreateStartedBatchAsync("B-1", "B-2", "B-1");
        var failed = await CreateStartedBatchAsync("B-2");

        // One sweep takes all three batches: A-1 completes; the batch with B-1, B-2, B-1 saves two
        // rows and fails one, giving Waved; the batch with B-2 fails its only row, giving Failed.
        await ProcessingService.ProcessWaitingAsync(0);

        Assert.Equal(EntityBatchStatus.Completed, (await Batches.GetAsync(completed.Id)).Status);
        Assert.Equal(EntityBatchStatus.Waved, (await Batches.GetAsync(partial.Id)).Status);
        Assert.Equal(EntityBatchStatus.Failed, (await Batches.GetAsync(failed.Id)).Status);
        Assert.All(new[] { completed, partial, failed }, x => Assert.True(x.IsCompleted));

        var failedRow = Assert.Single(await Rows.GetListAsync(entityBatchId: partial.Id, statuses: new[] { EntityBatchRowStatus.ProcessingFailed }));
        // The reason is the localized message filled in with the SKU, kept next to the error code
        // and the JSON of the exception data.
        Assert.Equal("The SKU B-1 is already taken by another product.", failedRow.StatusReason);
        Assert.Equal("Catalog:DuplicateSku", failedRow.ErrorCode);
        Assert.Equal("{\"Sku\":\"B-1\"}", failedRow.ExceptionData);
        Assert.NotNull(failedRow.ProcessedTime);

        var savedRowIds = (await Services.GetRequiredService<ProductRepository>().GetListAsync(x => true)).Select(x => x.BatchRowId);
        // Products record the id of the row that created them. The 1 + 2 successful rows make 3
        // products that link to existing rows.
        Assert.Equal(3, savedRowIds.Intersect((await Rows.GetListAsync()).Select(x => (Guid?)x.Id)).Count());

        Assert.Equal(new[] { completed.Id, partial.Id, failed.Id }, _completedEvents.Events.Select(x => x.Id));
        Assert.All(_completedEvents.Events, x => Assert.Equal(typeof(ProductBatchRow).FullName, x.RowTypeName));
    }

    [Fact]
    public async Task Rows_left_processing_are_queued_again_and_processed()
    {
        var batch = await CreateStartedBatchAsync("D-1", "D-2");
        // Taking the rows for processing marks them Processing without finishing them, which the
        // next assertion confirms.
        await Rows.GetForProcessingAsync(batch.Id);
        Assert.All(await GetRowStatusesAsync(batch.Id), x => Assert.Equal(EntityBatchRowStatus.Processing, x));

        // With a zero lease, the sweep treats both Processing rows as abandoned, queues them again
        // and processes them.
        await ProcessingService.ProcessWaitingAsync(0);

        Assert.Equal(EntityBatchStatus.Completed, (await Batches.GetAsync(batch.Id)).Status);
        Assert.All(await GetRowStatusesAsync(batch.Id), x => Assert.Equal(EntityBatchRowStatus.ProcessingSucceededCreated, x));
    }

    [Fact]
    public async Task Cancelled_batches_get_their_rows_interrupted_and_cancelling_a_waiting_batch_stops_it()
    {
        var cancelled = await CreateParsedBatchAsync("E-1", "E-2");
        await Manager.SubmitAsync(cancelled.Id, UserId, null);
        await Manager.AcceptAsync(cancelled.Id, UserId, null, null);
        await Manager.ApproveAsync(cancelled.Id, UserId, null, null);
        // The batch was approved but never started, so cancelling it does not complete it until
        // the interrupted sweep runs.
        cancelled = await Manager.CancelAsync(cancelled.Id, UserId, "Not needed", null);
        Assert.False(cancelled.IsCompleted);

        await ProcessingService.ProcessInterruptedAsync(0);

        Assert.True((await Batches.GetAsync(cancelled.Id)).IsCompleted);
        await AssertRowsInterruptedAsync(cancelled.Id);

        var stopped = await CreateStartedBatchAsync("E-3");
        // Cancelling a started batch stops it and completes it at once; its rows are interrupted
        // without a sweep.
        stopped = await Manager.CancelAsync(stopped.Id, UserId, "Not needed", null);
        Assert.Equal(EntityBatchStatus.Stopped, stopped.Status);
        Assert.True(stopped.IsCompleted);
        await AssertRowsInterruptedAsync(stopped.Id);
    }

    [Fact]
    public async Task The_completed_sweep_completes_a_batch_whose_rows_all_finished()
    {
        var batch = await CreateStartedBatchAsync("F-1");
        var row = Assert.Single(await Rows.GetForProcessingAsync(batch.Id));
        // The only row is finished by hand with a success result and a processed time in the past,
        // so no waiting sweep touches the batch.
        await Rows.MarkAsProcessedAsync(row.Id, DateTime.UtcNow.AddMinutes(-11), EntityBatchRowResult.CreateSuccess());

        // The completed sweep completes the batch whose rows have all finished and publishes
        // exactly one completion event for it.
        await ProcessingService.ProcessCompletedAsync(0);

        batch = await Batches.GetAsync(batch.Id);
        Assert.Equal(EntityBatchStatus.Completed, batch.Status);
        Assert.True(batch.IsCompleted);
        Assert.Equal(batch.Id, Assert.Single(_completedEvents.Events).Id);
    }

    private async Task AssertRowsInterruptedAsync(Guid batchId)
    {
        // Every row must be Canceled with the reason "Interrupted".
        Assert.All(await Rows.GetRowsAsync(batchId), x => Assert.Equal((EntityBatchRowStatus.Canceled, "Interrupted"), (x.Status, x.StatusReason)));
    }
}
