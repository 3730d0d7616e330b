/*
 * Boots the example catalog module with the EntityBatchFeature global feature turned on. It then
 * checks that the product processor is configured, that the processing worker finishes a started
 * batch, and which background workers start. The feature flag lives on the process-wide
 * GlobalFeatureManager.Instance, so every Enable is paired with a Disable in a finally block.
 * Worker start-up is observed through RecordingWorkerManager, which only records the types it is
 * handed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Ixtetor.Galralin.BackgroundWorkers;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.Example;
using Ixtetor.Galralin.Batching.Example.Products;
using Ixtetor.Galralin.Batching.GlobalFeatures;
using Ixtetor.Galralin.GlobalFeatures;
using Ixtetor.Galralin.Modularity;

namespace Ixtetor.Galralin.Batching.Tests;

public class ModuleStartTests : BatchingTestBase
{
    /// <summary>
    /// Stands in for the real worker manager. It stores each worker's type and never runs the
    /// worker, so start-up can be checked without any background work.
    /// </summary>
    private class RecordingWorkerManager : IBackgroundWorkerManager
    {
        public List<Type> Workers { get; } = new List<Type>();

        public Task AddAsync(IBackgroundWorker worker, CancellationToken cancellationToken = default)
        {
            Workers.Add(worker.GetType());
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }
    }

    public override async Task InitializeAsync()
    {
        // The feature is on only while the base class builds the application, and it is switched
        // off again even if initialization fails.
        GlobalFeatureManager.Instance.Enable<EntityBatchFeature>();
        try
        {
            await base.InitializeAsync();
        }
        finally
        {
            GlobalFeatureManager.Instance.Disable<EntityBatchFeature>();
        }
    }

    [Fact]
    public async Task The_processor_is_configured_and_the_processing_worker_completes_a_started_batch()
    {
        var options = Services.GetRequiredService<IOptions<GalralinEntityBatchOptions>>().Value;
        Assert.Equal(typeof(ProductBatchProcessor), options.Entities.Get<ProductBatchRow>().ProcessorType);

        var batch = await CreateStartedBatchAsync("A-1", "A-2");
        // Processing happens in the background, so the test polls up to 100 times at 100 ms (about
        // ten seconds), re-reading the batch until it reports completion.
        for (var i = 0; i < 100 && !batch.IsCompleted; i++)
        {
            await Task.Delay(100);
            batch = await Batches.GetAsync(batch.Id);
        }

        Assert.Equal(EntityBatchStatus.Completed, batch.Status);
        Assert.All(await GetRowStatusesAsync(batch.Id), x => Assert.Equal(EntityBatchRowStatus.ProcessingSucceededCreated, x));
    }

    [Fact]
    public async Task Workers_start_only_with_the_feature_on_and_their_option_enabled()
    {
        Assert.Empty(await StartWorkersAsync(featureEnabled: false));
        // With the feature on, exactly the interrupted and processing workers start, in that
        // order; the completed worker is switched off by the option set below.
        Assert.Equal(
            new[] { typeof(EntityBatchesInterruptedWorker), typeof(EntityBatchesProcessingWorker) },
            await StartWorkersAsync(featureEnabled: true));
    }

    private static async Task<List<Type>> StartWorkersAsync(bool featureEnabled)
    {
        var workerManager = new RecordingWorkerManager();
        if (featureEnabled)
        {
            GlobalFeatureManager.Instance.Enable<EntityBatchFeature>();
        }

        try
        {
            // Creating the application is enough for the module to hand its workers to the
            // recorder, and await using disposes the application right afterwards.
            await using var application = await GalralinApplication.CreateAsync<CatalogExampleModule>(services =>
            {
                // Registering the recorder as the singleton worker manager makes the module's
                // workers go to it.
                services.AddSingleton<IBackgroundWorkerManager>(workerManager);
                services.Configure<EntityBatchOptions>(options => options.Workers.Completed.IsEnabled = false);
            });
        }
        finally
        {
            GlobalFeatureManager.Instance.Disable<EntityBatchFeature>();
        }

        // The recorded list is returned after the application has been disposed and the feature
        // turned off.
        return workerManager.Workers;
    }
}
