using Microsoft.Extensions.Options;
using Ixtetor.Galralin.BackgroundWorkers;
using Ixtetor.Galralin.DistributedLocking;
using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.Threading;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchesInterruptedWorker : AsyncPeriodicBackgroundWorkerBase
{
    protected IGalralinDistributedLock DistributedLock { get; }

    protected EntityBatchesWorkerOptions Options { get; }

    public EntityBatchesInterruptedWorker(
        GalralinAsyncTimer timer,
        IServiceScopeFactory serviceScopeFactory,
        IOptionsMonitor<EntityBatchOptions> options,
        IGalralinDistributedLock distributedLock)
        : base(timer, serviceScopeFactory)
    {
        DistributedLock = distributedLock;
        // Reads the options only once; changes to Interrupted settings after startup are not
        // picked up.
        Options = options.CurrentValue.Workers.Interrupted;
        // The period goes straight onto the shared timer instance before the worker is started.
        timer.Period = Options.Period;
    }
}
