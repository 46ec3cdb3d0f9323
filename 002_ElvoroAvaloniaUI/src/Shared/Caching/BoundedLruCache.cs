using System;
using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.Shared.Caching;

/// <summary>
/// A small least-recently-used cache with a fixed entry capacity and, optionally, a byte budget
/// measured by a caller-supplied size function. A value is evicted from the cold end when either
/// limit is exceeded; the eviction callback given when the value was added runs for it (for
/// example to dispose a bitmap). Null results of a factory are not cached. Thread-safe.
/// </summary>
public sealed class BoundedLruCache<TKey, TValue>
    where TKey : notnull
    where TValue : class
{
    private sealed record Entry(TKey Key, TValue Value, long Size, Action<TValue>? Evicted);

    private readonly int _capacity;
    private readonly long _byteBudget;
    private readonly Func<TValue, long>? _sizeOf;
    private readonly Dictionary<TKey, LinkedListNode<Entry>> _map;
    private readonly LinkedList<Entry> _order = new();
    private readonly object _gate = new();
    private long _bytes;

    public BoundedLruCache(int capacity, IEqualityComparer<TKey>? comparer = null)
        : this(capacity, long.MaxValue, null, comparer)
    {
    }

    public BoundedLruCache(int capacity, long byteBudget, Func<TValue, long>? sizeOf, IEqualityComparer<TKey>? comparer = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(byteBudget, 1);
        _capacity = capacity;
        _byteBudget = byteBudget;
        _sizeOf = sizeOf;
        _map = new Dictionary<TKey, LinkedListNode<Entry>>(comparer);
    }

    /// <summary>Number of cached values.</summary>
    public int Count
    {
        get
        {
            lock (_gate)
                return _map.Count;
        }
    }

    /// <summary>
    /// Returns the cached value for <paramref name="key"/> (marking it most recently used), or
    /// builds it with <paramref name="factory"/> and caches it when the result is not null.
    /// </summary>
    public TValue? GetOrAdd(TKey key, Func<TKey, TValue?> factory, Action<TValue>? evicted = null)
    {
        ArgumentNullException.ThrowIfNull(factory);
        lock (_gate)
        {
            if (_map.TryGetValue(key, out var hit))
            {
                _order.Remove(hit);
                _order.AddFirst(hit);
                return hit.Value.Value;
            }
        }

        // The factory runs outside the lock, so a slow decode never blocks other lookups; two
        // racing misses for one key keep the first value stored.
        TValue? created = factory(key);
        if (created is null)
            return null;

        List<Entry> dropped = [];
        TValue result;
        lock (_gate)
        {
            if (_map.TryGetValue(key, out var raced))
            {
                _order.Remove(raced);
                _order.AddFirst(raced);
                result = raced.Value.Value;
                dropped.Add(new Entry(key, created, 0, evicted));
            }
            else
            {
                long size = _sizeOf is null ? 0 : Math.Max(0, _sizeOf(created));
                var node = _order.AddFirst(new Entry(key, created, size, evicted));
                _map[key] = node;
                _bytes += size;
                result = created;
                // The newest entry is never evicted by its own insertion.
                while (_order.Count > 1 && (_map.Count > _capacity || _bytes > _byteBudget))
                {
                    var cold = _order.Last!;
                    _order.RemoveLast();
                    _map.Remove(cold.Value.Key);
                    _bytes -= cold.Value.Size;
                    dropped.Add(cold.Value);
                }
            }
        }

        foreach (var entry in dropped)
            entry.Evicted?.Invoke(entry.Value);

        return result;
    }

    /// <summary>Drops every value, running each one's eviction callback.</summary>
    public void Clear()
    {
        List<Entry> dropped;
        lock (_gate)
        {
            dropped = [.. _order];
            _order.Clear();
            _map.Clear();
            _bytes = 0;
        }

        foreach (var entry in dropped)
            entry.Evicted?.Invoke(entry.Value);
    }
}
