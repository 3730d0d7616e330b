/*
 * Periodic background worker that drives EntityBatchesProcessingService. Its period and row limit
 * come from the Workers.Processing options. Each tick first tries a distributed lock, so across
 * instances only one holder runs the passes at a time. It then runs the waiting, interrupted,
 * completed and interrupted passes in that order with the same limit.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.Galralin.BackgroundWorkers;
using Ixtetor.Galralin.DistributedLocking;
using Ixtetor.Galralin.Threading;

namespace Ixtetor.Galralin.Batching.EntityBatches;

/// <summary>
/// 批处理实体工作者
/// </summary>
public class EntityBatchesProcessingWorker : AsyncPeriodicBackgroundWorkerBase
{
    protected IGalralinDistributedLock DistributedLock { get; }
    protected EntityBatchesWorkerOptions Options { get; }

    public EntityBatchesProcessingWorker(
        GalralinAsyncTimer timer,
        IServiceScopeFactory serviceScopeFactory,
        IOptionsMonitor<EntityBatchOptions> options,
        IGalralinDistributedLock distributedLock)
        : base(
            timer,
            serviceScopeFactory
            )
    {
        DistributedLock = distributedLock;
        // CurrentValue is read once, so later changes to these options do not reach this worker.
        Options = options.CurrentValue.Workers.Processing;

        //覆盖计时周期
        timer.Period = Options.Period;
    }
    
    /// <summary>
    /// The lock handle lives until the method returns, so all four passes run while it is held;
    /// TimeSpan.Zero means no waiting for it.
    /// </summary>
    protected override async Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext)
    {
        //获取文件处理的分布式锁
        await using var handle = await DistributedLock.TryAcquireAsync(
            GalralinBatchingConsts.EntityBatches.ProcessingWorker.DistributedLockName, 
            TimeSpan.Zero,
            CancellationToken.None
            ).ConfigureAwait(false);
        if (handle == null)
        {
            //获取处理锁失败（说明同一时间可能有其他Woker正在处理），跳过本次执行
            Logger.LogDebug($"{nameof(EntityBatchesProcessingWorker)}.DoWorkAsync try acquire false.");
            return;
        }

        //批处理待待处理数，小于0或等于0为不限制最大处理数
        var maxRowSize = Options.MaxRowSize;

        // Resolved from the tick's service provider rather than stored on the worker, since the
        // service is registered as transient.
        var processingService = workerContext.ServiceProvider
            .GetRequiredService<EntityBatchesProcessingService>();

        //状态：待处理
        await processingService.ProcessWaitingAsync(maxRowSize)
            .ConfigureAwait(false);

        //状态：待中断
        await processingService.ProcessInterruptedAsync(maxRowSize)
            .ConfigureAwait(false);

        //状态：已完成
        await processingService.ProcessCompletedAsync(maxRowSize)
            .ConfigureAwait(false);

        //状态：已中断
        await processingService.ProcessInterruptedAsync(maxRowSize)
            .ConfigureAwait(false);
    }

}
