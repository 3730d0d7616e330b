// Stand-in for the Galralin framework, which no registry serves. In memory there is no transaction
// to commit or roll back: a unit of work holds what was deferred to its completion, runs it on
// CompleteAsync and drops it when disposed uncompleted.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtetor.Galralin.Uow;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class UnitOfWorkAttribute : Attribute
{
    public bool IsDisabled { get; set; }
}

public interface IUnitOfWork : IDisposable
{
    void OnCompleted(Func<Task> handler);

    Task CompleteAsync(CancellationToken cancellationToken = default);
}

public interface IUnitOfWorkManager
{
    IUnitOfWork Current { get; }

    /// <summary>
    /// Inside an open unit of work, without requiresNew, returns a part of that one: its completion
    /// and disposal are the outer one's.
    /// </summary>
    IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false);
}

public class UnitOfWorkManager : IUnitOfWorkManager
{
    private readonly AsyncLocal<UnitOfWork> _current = new AsyncLocal<UnitOfWork>();

    public IUnitOfWork Current => _current.Value;

    public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false)
    {
        var outer = _current.Value;
        if (outer != null && !requiresNew)
        {
            return new UnitOfWork(outer, null);
        }

        var unitOfWork = new UnitOfWork(null, () => _current.Value = outer);
        _current.Value = unitOfWork;
        return unitOfWork;
    }
}

public class UnitOfWork : IUnitOfWork
{
    private readonly List<Func<Task>> _completedHandlers = new List<Func<Task>>();
    private readonly UnitOfWork _outer;
    private readonly Action _restore;
    private bool _isCompleted;
    private bool _isDisposed;

    public UnitOfWork(UnitOfWork outer, Action restore)
    {
        _outer = outer;
        _restore = restore;
    }

    public void OnCompleted(Func<Task> handler)
    {
        if (_outer != null)
        {
            _outer.OnCompleted(handler);
            return;
        }

        _completedHandlers.Add(handler);
    }

    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        if (_outer != null || _isCompleted)
        {
            return;
        }

        _isCompleted = true;
        foreach (var handler in _completedHandlers.ToArray())
        {
            await handler().ConfigureAwait(false);
        }

        _completedHandlers.Clear();
    }

    public void Dispose()
    {
        if (_outer != null || _isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _completedHandlers.Clear();
        _restore();
    }
}
