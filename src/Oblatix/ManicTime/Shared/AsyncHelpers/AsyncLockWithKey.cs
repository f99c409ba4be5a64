namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One asynchronous lock per key; a key's lock exists while someone holds or waits for it.
/// </summary>
public class AsyncLockWithKey(bool ignoreCase)
{
    /// <summary>
    /// With ignoreCase, keys that differ only in case share one lock.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>
    /// Waits at most <paramref name="timeout"/>, then throws TimeoutException.
    /// </summary>
    public async Task<IDisposable> LockAsync(string key, TimeSpan timeout, CancellationToken cancellationToken)
    {
        Entry entry;
        lock (_entries)
        {
            if (!_entries.TryGetValue(key, out entry!))
            {
                _entries[key] = entry = new Entry();
            }

            // Counted under the dictionary lock before waiting, so a releaser cannot remove an
            // entry that someone is about to wait on.
            entry.Users++;
        }

        try
        {
            if (!await entry.Semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            {
                throw new TimeoutException($"Lock on {key} was not acquired within {timeout}.");
            }
        }
        catch
        {
            // After a timeout or cancellation the count is still dropped; otherwise the entry
            // would stay forever.
            Leave(key, entry);
            throw;
        }

        return new Releaser(this, key, entry);
    }

    private void Leave(string key, Entry entry)
    {
        lock (_entries)
        {
            if (--entry.Users == 0)
            {
                _entries.Remove(key);
            }
        }
    }

    private sealed class Entry
    {
        public readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
        public int Users;
    }

    private sealed class Releaser(AsyncLockWithKey owner, string key, Entry entry) : IDisposable
    {
        public void Dispose()
        {
            // Released before Leave; the next waiter already holds its own count, so the entry
            // stays.
            entry.Semaphore.Release();
            owner.Leave(key, entry);
        }
    }
}
