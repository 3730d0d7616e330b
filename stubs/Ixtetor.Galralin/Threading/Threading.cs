// Stand-in for the Galralin framework, which no registry serves.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtetor.Galralin.Threading;

/// <summary>
/// Runs an action once per instance, however many threads call Run.
/// </summary>
public class OneTimeRunner
{
    private readonly object _syncObj = new object();
    private volatile bool _runBefore;

    public void Run(Action action)
    {
        if (_runBefore)
        {
            return;
        }

        lock (_syncObj)
        {
            if (_runBefore)
            {
                return;
            }

            action();
            _runBefore = true;
        }
    }
}

/// <summary>
/// Calls Elapsed every Period milliseconds after Start; the next period is counted from the end of a
/// tick, so ticks never overlap.
/// </summary>
public class GalralinAsyncTimer
{
    private readonly Timer _taskTimer;
    private volatile bool _isRunning;
    private Task _tick = Task.CompletedTask;

    public Func<GalralinAsyncTimer, Task> Elapsed { get; set; } = _ => Task.CompletedTask;

    public int Period { get; set; }

    public GalralinAsyncTimer()
    {
        _taskTimer = new Timer(TimerCallBack, null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start()
    {
        lock (_taskTimer)
        {
            _isRunning = true;
            _taskTimer.Change(Period, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Returns once a tick in progress has ended.
    /// </summary>
    public void Stop()
    {
        Task tick;
        lock (_taskTimer)
        {
            _isRunning = false;
            _taskTimer.Change(Timeout.Infinite, Timeout.Infinite);
            tick = _tick;
        }

        tick.Wait();
    }

    private void TimerCallBack(object state)
    {
        lock (_taskTimer)
        {
            if (_isRunning)
            {
                _tick = Task.Run(TickAsync);
            }
        }
    }

    private async Task TickAsync()
    {
        try
        {
            await Elapsed(this).ConfigureAwait(false);
        }
        catch
        {
            // The elapsed callback reports its own failures; the timer goes on.
        }
        finally
        {
            lock (_taskTimer)
            {
                if (_isRunning)
                {
                    _taskTimer.Change(Period, Timeout.Infinite);
                }
            }
        }
    }
}
