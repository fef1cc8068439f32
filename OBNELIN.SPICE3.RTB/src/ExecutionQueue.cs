/*
 * A first-in first-out queue paired with a count of how often each element is queued, so
 * membership tests need no scan and the head can be peeked without removal. Every public method
 * except the constructor locks on the inner queue, and the map is changed inside the same lock as
 * the queue so the two stay in step.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace OBNELIN.SPICE3.RTB;

/// <summary>
/// Container for queued execution objects. It extends the queue by adding an observer
/// which can examine queued elements without dequeing them.
/// </summary>
/// <typeparam name="TKey">The type of the queued elements</typeparam>
[PublicAPI]
internal struct ExecutionQueue<TKey>
{
    /// <summary>
    /// Being a struct, copies share this queue and map and therefore the same lock object.
    /// </summary>
    private readonly Queue<TKey> _queue;
    /// <summary>
    /// An element with no remaining occurrences has no entry at all, which is what lets Contains
    /// use ContainsKey.
    /// </summary>
    private readonly Dictionary<TKey, int> _map;

    public ExecutionQueue()
    {
        _queue = new Queue<TKey>();
        _map = new Dictionary<TKey, int>();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Count()
    {
        lock (_queue)
        {
            return _queue.Count;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Contains(TKey key)
    {
        lock (_queue)
        {
            return _map.ContainsKey(key);
        }
    }

    /// <summary>
    /// The caller must already hold the lock on _queue.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void EnqueueUnlocked(TKey key)
    {
        _queue.Enqueue(key);
        if (_map.TryGetValue(key, out var mapValue))
        {
            _map[key] = mapValue + 1;
        }
        else
        {
            _map.Add(key, 1);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Enqueue(ReadOnlySpan<TKey> keys)
    {
        lock (_queue)
        {
            foreach (var key in keys)
            {
                EnqueueUnlocked(key);
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryObserve(out TKey key)
    {
        lock (_queue)
        {
            return _queue.TryPeek(out key);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryDequeue(out TKey key)
    {
        lock (_queue)
        {
            if (!_queue.TryDequeue(out key)) return false;
            var val = _map[key];
            // A count of 2 drops to 1; a count of 1 removes the entry.
            if (val > 1)
            {
                _map[key] = val - 1;
            }
            else
            {
                _map.Remove(key);
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Clear()
    {
        lock (_queue)
        {
            _queue.Clear();
            _map.Clear();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Set(ReadOnlySpan<TKey> keys)
    {
        lock (_queue)
        {
            // Clearing and refilling under one lock means no reader sees the empty state in
            // between.
            _queue.Clear();
            _map.Clear();
            foreach (var key in keys)
            {
                EnqueueUnlocked(key);
            }
        }
    }
}
