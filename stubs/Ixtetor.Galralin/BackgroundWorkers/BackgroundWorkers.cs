// Stand-in for the Galralin framework, which no registry serves.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Threading;

namespace Ixtetor.Galralin.BackgroundWorkers;

public interface IBackgroundWorker : ISingletonDependency
{
    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}

public interface IBackgroundWorkerManager
{
    /// <summary>
    /// Starts the worker; it runs until the manager stops.
    /// </summary>
    Task AddAsync(IBackgroundWorker worker, CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}

public class BackgroundWorkerManager : IBackgroundWorkerManager
{
    private readonly List<IBackgroundWorker> _workers = new List<IBackgroundWorker>();

    public virtual async Task AddAsync(IBackgroundWorker worker, CancellationToken cancellationToken = default)
    {
        lock (_workers)
        {
            _workers.Add(worker);
        }

        await worker.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    public virtual async Task StopAsync(CancellationToken cancellationToken = default)
    {
        IBackgroundWorker[] workers;
        lock (_workers)
        {
            workers = _workers.ToArray();
            _workers.Clear();
        }

        foreach (var worker in workers)
        {
            await worker.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}

public class PeriodicBackgroundWorkerContext
{
    public IServiceProvider ServiceProvider { get; }

    public PeriodicBackgroundWorkerContext(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
    }
}

/// <summary>
/// Each timer tick runs DoWorkAsync in a new service scope; an exception is logged and the next tick
/// comes as usual.
/// </summary>
public abstract class AsyncPeriodicBackgroundWorkerBase : IBackgroundWorker
{
    public IServiceProvider LazyServiceProvider { get; set; }

    protected GalralinAsyncTimer Timer { get; }

    protected IServiceScopeFactory ServiceScopeFactory { get; }

    protected ILogger Logger => LazyServiceProvider?.GetService<ILoggerFactory>()?.CreateLogger(GetType()) ?? NullLogger.Instance;

    protected AsyncPeriodicBackgroundWorkerBase(GalralinAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
    {
        Timer = timer;
        ServiceScopeFactory = serviceScopeFactory;
        Timer.Elapsed = _ => OnTimerElapsedAsync();
    }

    public virtual Task StartAsync(CancellationToken cancellationToken = default)
    {
        Timer.Start();
        return Task.CompletedTask;
    }

    public virtual Task StopAsync(CancellationToken cancellationToken = default)
    {
        Timer.Stop();
        return Task.CompletedTask;
    }

    private async Task OnTimerElapsedAsync()
    {
        using var scope = ServiceScopeFactory.CreateScope();
        try
        {
            await DoWorkAsync(new PeriodicBackgroundWorkerContext(scope.ServiceProvider)).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Logger.LogException(e);
        }
    }

    protected abstract Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext);
}
