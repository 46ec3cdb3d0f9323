/*
 * Keeps a bounded, lock-guarded journal that stamps each entry with the next version, so readers
 * can fetch entries newer than a version they saw; a disposable wrapper runs an unsubscribe action
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace XamlMcp.Agent.Hosting;

public sealed class VersionedJournal<TEntry>
{
    private readonly int _retainedEntries;
    private long _version;
    private readonly object _gate = new();
    private readonly Queue<(long Version, TEntry Entry)> _entries = new();

    public VersionedJournal(int retainedEntries = 512)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(retainedEntries);
        _retainedEntries = retainedEntries;
    }

    public long Version
    {
        get
        {
            lock (_gate)
            {
                return _version;
            }
        }
    }

    public void Record(TEntry entry)
    {
        lock (_gate)
        {
            // Versions start at 1 and never reset, so after eviction the oldest retained version
            // exceeds 1.
            _entries.Enqueue((++_version, entry));
            while (_entries.Count > _retainedEntries)
            {
                _entries.Dequeue();
            }
        }
    }

    public (IReadOnlyList<TEntry> Entries, int Remaining) Since(long baseline, int maxEntries)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxEntries);
        lock (_gate)
        {
            // Remaining counts every version after baseline, evicted or past maxEntries included;
            // version 10 with baseline 4 gives 6.
            var remaining = (int)Math.Min(int.MaxValue, Math.Max(0, _version - baseline));
            return (_entries.Where(entry => entry.Version > baseline).Take(maxEntries).Select(entry => entry.Entry).ToArray(), remaining);
        }
    }
}

public sealed class Subscription(Action unsubscribe) : IDisposable
{
    private int _disposed;
    public void Dispose()
    {
        // Only the first Dispose, even across threads, runs unsubscribe.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            unsubscribe();
        }
    }
}
