// Stand-in for the Galralin framework, which no registry serves.
using System;
using System.Threading;

namespace Ixtetor.Galralin.MultiTenancy;

public interface IMultiTenant
{
    Guid? TenantId { get; }
}

public interface ICurrentTenant
{
    Guid? Id { get; }

    /// <summary>
    /// Disposing the result restores the previous tenant.
    /// </summary>
    IDisposable Change(Guid? id);
}

public class CurrentTenant : ICurrentTenant
{
    private readonly AsyncLocal<Guid?> _currentId = new AsyncLocal<Guid?>();

    public Guid? Id => _currentId.Value;

    public IDisposable Change(Guid? id)
    {
        var previousId = _currentId.Value;
        _currentId.Value = id;
        return new TenantRestorer(() => _currentId.Value = previousId);
    }

    private sealed class TenantRestorer : IDisposable
    {
        private readonly Action _restore;

        public TenantRestorer(Action restore)
        {
            _restore = restore;
        }

        public void Dispose()
        {
            _restore();
        }
    }
}
