namespace Oblatix.CyveTor.Shared.AsyncHelpers;

using System.Collections.Concurrent;
using System.Reactive.Disposables;

/// <summary>
/// One async lock a key. With throwIfLockedTooLong, a lock that is not taken within DefaultTimeout
/// throws; otherwise it waits as long as it takes.
/// </summary>
public class AsyncLockWithKey(bool throwIfLockedTooLong = false)
{
  public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

  private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

  public Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken) =>
    LockAsync(key, throwIfLockedTooLong ? DefaultTimeout : Timeout.InfiniteTimeSpan, cancellationToken);

  public async Task<IDisposable> LockAsync(string key, TimeSpan timeout, CancellationToken cancellationToken)
  {
    var semaphore = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
    if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
      throw new TimeoutException($"The lock for {key} was not taken within {timeout}.");
    return Disposable.Create(() => semaphore.Release());
  }
}
