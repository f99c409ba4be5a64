using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

public class TimelineLockService
{
    private readonly AsyncLockWithKey _locks = new AsyncLockWithKey(true);

    /// <summary>
    /// Locks the timeline until the result is disposed; waits at most <paramref name="timeout"/>.
    /// </summary>
    public Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken) =>
        _locks.LockAsync(timelineKey, timeout, cancellationToken);
}
