/*
 * Periodic background worker that, on each timer tick, asks EntityBatchesProcessingService to
 * handle completed batches up to the configured MaxRowSize. It runs that step only while it holds
 * a named distributed lock.
 */
using Microsoft.Extensions.Options;
using Ixtetor.Galralin.BackgroundWorkers;
using Ixtetor.Galralin.DistributedLocking;
using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.Threading;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchesCompletedWorker : AsyncPeriodicBackgroundWorkerBase
{
    protected IGalralinDistributedLock DistributedLock { get; }
    
    protected EntityBatchesWorkerOptions Options { get; }

    public EntityBatchesCompletedWorker(
        GalralinAsyncTimer timer,
        IServiceScopeFactory serviceScopeFactory,
        IOptionsMonitor<EntityBatchOptions> options,
        IGalralinDistributedLock distributedLock)
        : base(timer, serviceScopeFactory)
    {
        DistributedLock = distributedLock;
        // Options are read from CurrentValue once, here, so this instance keeps this period and
        // MaxRowSize.
        Options = options.CurrentValue.Workers.Completed;
        timer.Period = Options.Period;
    }

    /// <summary>
    /// Runs only while this worker's lock is free; otherwise the tick is skipped.
    /// </summary>
    protected override async Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext)
    {
        // A zero timeout tries the lock once without waiting; the handle is disposed when the
        // method exits.
        await using var handle = await DistributedLock.TryAcquireAsync(
            GalralinBatchingConsts.EntityBatches.CompletedWorker.DistributedLockName,
            TimeSpan.Zero,
            CancellationToken.None
            ).ConfigureAwait(false);
        if (handle == null)
        {
            return;
        }

        // The service is resolved from the tick's worker context each time rather than held by the
        // worker.
        await workerContext.ServiceProvider
            .GetRequiredService<EntityBatchesProcessingService>()
            .ProcessCompletedAsync(Options.MaxRowSize)
            .ConfigureAwait(false);
    }
}
