using System.Collections.Concurrent;

namespace CatMQ.Service.Api;

/// <summary>
/// Remembers the outcome of an idempotent publish, so re-sending the same message is identified
/// by a caller-chosen key rather than relying on whether the server lost a response on the wire.
///
/// Lives in memory only. After a restart an old key is no longer remembered, so a retry looks
/// like a fresh publish and produces a duplicate.
///
/// Single-process only. Running more than one instance needs a shared store, since each instance
/// would otherwise keep its own copy here.
/// </summary>
public class IdempotencyStore
{
    private readonly ConcurrentDictionary<string, Entry> _entries = new();

    private static readonly TimeSpan RETENTION = TimeSpan.FromHours(24);

    /// <summary>
    /// How often to look for entries that have outlived the window. Sweeping on every publish
    /// would have it re-scan the whole store as it filled up, which is quadratic over its life,
    /// so instead it only looks once per this many publishes.
    /// </summary>
    private const int SWEEP_INTERVAL = 1024;

    private int _addsSinceSweep;

    /// <summary>
    /// Runs <paramref name="publish"/> for the first publish with this key, and returns its
    /// message id, whether or not the key was used before. A repeat returns <see cref="Duplicate"/>
    /// rather than publishing the message again.
    /// </summary>
    /// <remarks>
    /// Concurrent publishes carrying the same key are handled as one: only the first runs
    /// <paramref name="publish"/>, and the rest wait on the value it produces and come back marked
    /// as a duplicate. Without this, two of them racing would both see an empty store, both
    /// publish, and both be told they were the first, which is exactly the case the key is there
    /// to prevent.
    /// </remarks>
    /// <param name="queueName">The queue the message is for. Scoped to it, to keep two queues
    /// from trampling each other.</param>
    /// <param name="key">A caller-chosen identifier for this logical send.</param>
    public (Guid MessageId, bool Duplicate) Publish(string queueName, string key, Func<Guid> publish)
    {
        // The queue name is lower-cased so that queues differing only in case share keys, while
        // the key itself stays case-sensitive. The newline separator keeps a queue "a" with key
        // "b\nc" apart from other splits only as far as queue names never contain a newline.
        string compositeKey = $"{queueName.ToLowerInvariant()}\n{key}";
        var now = DateTime.UtcNow;

        // A key that has outlived its window is dead. Removed here rather than by a background
        // sweep; the bounded scan below catches whatever nobody asks about again.
        if (_entries.TryGetValue(compositeKey, out var stale) && stale.ExpiresAt <= now)
        {
            // Removing the exact pair means that if another publish has already replaced the stale
            // entry, the newer one is kept.
            _entries.TryRemove(new KeyValuePair<string, Entry>(compositeKey, stale));
        }

        // GetOrAdd runs its value factory outside the store's lock and may run it more than once
        // when keys collide, so this is deliberately lazy rather than calling the publish there:
        // a lost race then joins the other value's wait instead of publishing its own copy.
        var fresh = new Entry(new Lazy<Guid>(publish), now + RETENTION);
        // When the key already exists, the new Lazy is dropped without ever running, so the
        // publish happens at most once per stored entry.
        var entry = _entries.GetOrAdd(compositeKey, fresh);

        try
        {
            // Waiting on the value rethrows whatever the publish threw, so a failed publish is not
            // remembered: the entry is dropped below and the caller may try again.
            var id = entry.MessageId.Value;

            // Only the call that actually inserted counts toward the sweep, so duplicates never
            // trigger one.
            if (ReferenceEquals(entry, fresh) && Interlocked.Increment(ref _addsSinceSweep) >= SWEEP_INTERVAL)
            {
                Sweep(now);
            }

            // A caller counts as first only if its own entry won the GetOrAdd. Every other caller,
            // including one that lost the race, gets Duplicate set.
            return (id, !ReferenceEquals(entry, fresh));
        }
        catch
        {
            // Waiters that joined a failed publish also reach this line. Because the removal is by
            // pair, it never removes an entry another publish has since stored.
            _entries.TryRemove(new KeyValuePair<string, Entry>(compositeKey, entry));
            throw;
        }
    }

    /// <summary>
    /// Drops every entry that has expired. This is what stops the store growing without bound by
    /// holding every message ever published.
    ///
    /// Only expired entries match, and <see cref="ConcurrentDictionary{TKey, TValue}.TryRemove(KeyValuePair{TKey, TValue})"/>
    /// removes the specific pair it is handed, so a concurrent publish that replaced a key
    /// between the snapshot and the removal is left alone.
    /// </summary>
    private void Sweep(DateTime now)
    {
        // The counter is reset before scanning, so publishes during the sweep start counting
        // toward the next one.
        Interlocked.Exchange(ref _addsSinceSweep, 0);

        // Enumerating a ConcurrentDictionary is a moment-by-moment view rather than a locked
        // snapshot, so entries added during the sweep may or may not be visited.
        foreach (var expired in _entries.Where(o => o.Value.ExpiresAt <= now))
        {
            _entries.TryRemove(expired);
        }
    }

    /// <param name="MessageId">Lazy, so a concurrent duplicate can wait on the first publish's
    /// result rather than racing it to its own publish.</param>
    /// <param name="ExpiresAt">When this remembered delivery stops being remembered.</param>
    private record Entry(Lazy<Guid> MessageId, DateTime ExpiresAt);
}
