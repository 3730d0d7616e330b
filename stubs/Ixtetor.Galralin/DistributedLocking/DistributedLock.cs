// Stand-in for the Galralin framework, which no registry serves: the lock is held in this process.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtetor.Galralin.DistributedLocking;

public interface IGalralinDistributedLockHandle : IAsyncDisposable
{
}

public interface IGalralinDistributedLock
{
    /// <summary>
    /// Returns null when the name is still held after the timeout; disposing the handle releases it.
    /// </summary>
    Task<IGalralinDistributedLockHandle> TryAcquireAsync(string name, TimeSpan timeout = default, CancellationToken cancellationToken = default);
}

public class LocalGalralinDistributedLock : IGalralinDistributedLock
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new ConcurrentDictionary<string, SemaphoreSlim>();

    public async Task<IGalralinDistributedLockHandle> TryAcquireAsync(string name, TimeSpan timeout = default, CancellationToken cancellationToken = default)
    {
        var semaphore = _locks.GetOrAdd(name, _ => new SemaphoreSlim(1, 1));
        return await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false)
            ? new LocalLockHandle(semaphore)
            : null;
    }

    private sealed class LocalLockHandle : IGalralinDistributedLockHandle
    {
        private readonly SemaphoreSlim _semaphore;

        public LocalLockHandle(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public ValueTask DisposeAsync()
        {
            _semaphore.Release();
            return ValueTask.CompletedTask;
        }
    }
}
