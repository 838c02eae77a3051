namespace Oblatix.CyveTor.Shared.Timelines.Locking;

using Oblatix.CyveTor.Shared.AsyncHelpers;

public class TimelineLockService
{
  private readonly AsyncLockWithKey _locks = new();

  /// <summary>
  /// Throws a TimeoutException when the timeline stays locked longer than the timeout.
  /// </summary>
  public Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken) =>
    _locks.LockAsync(timelineKey, timeout, cancellationToken);
}
