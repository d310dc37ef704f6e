/*
 * Keeps per-key stacks of idle disposable sessions so a caller can rent one, use it through a
 * Lease, and give it back when the Lease is disposed. Rent and Return both sweep out entries past
 * their idle or total lifetime under the lock, then dispose those sessions and call the creation
 * callback outside it, so native teardown and construction never run while the lock is held. The
 * most recently returned session for a key is handed out first. After the pool is disposed, Rent
 * throws and returned sessions are disposed instead of kept.
 */
using System.Diagnostics;

namespace Brilelor.Windows.Infrastructure;

// UAPKI integrations are not guaranteed to be thread-safe. This pool never shares one native instance across
// concurrent requests: expired sessions are removed from the idle set before anything is created.
public sealed class UapkiSessionPool<TSession> : IDisposable
    where TSession : class, IDisposable
{
    /// <summary>
    /// Clamped to zero or more; with zero, every returned session is disposed instead of kept.
    /// </summary>
    private readonly int _maxIdlePerKey;
    private readonly TimeSpan _idleLifetime;
    private readonly TimeSpan _maxLifetime;
    /// <summary>
    /// Stopwatch ticks by default; an injected source must tick at Stopwatch.Frequency, because
    /// Elapsed converts differences with that rate.
    /// </summary>
    private readonly Func<long> _timestamp;
    /// <summary>
    /// Each list acts as a stack: Return appends and Rent takes from the end. Keys compare
    /// ordinally, so keys differing only in case are separate.
    /// </summary>
    private readonly Dictionary<string, List<Entry>> _idle = new(StringComparer.Ordinal);
    private readonly object _sync = new();
    private bool _disposed;

    public UapkiSessionPool(
        int maxIdlePerKey,
        TimeSpan idleLifetime,
        TimeSpan maxLifetime,
        Func<long>? timestamp = null)
    {
        _maxIdlePerKey = Math.Max(0, maxIdlePerKey);
        _idleLifetime = idleLifetime;
        _maxLifetime = maxLifetime;
        _timestamp = timestamp ?? Stopwatch.GetTimestamp;
    }

    public int IdleCount
    {
        get
        {
            lock (_sync)
            {
                // Expired entries not yet swept by a Rent or Return are still counted.
                return _idle.Values.Sum(entries => entries.Count);
            }
        }
    }

    /// <summary>
    /// A reused lease keeps the session's first CreatedAt, so the total lifetime runs from creation
    /// and not from the last rent. For example, with a 60-second total lifetime, a session created
    /// at 0s and rented again at 50s is disposed when returned at 70s. If create throws, no lease
    /// exists and nothing enters the pool.
    /// </summary>
    public Lease Rent(string key, Func<TSession> create)
    {
        List<TSession> expired;
        Entry? pooled = null;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The sweep runs before the lookup, so a session past either lifetime is never handed
            // out.
            expired = RemoveExpired(_timestamp());
            if (_idle.TryGetValue(key, out var entries) && entries.Count > 0)
            {
                pooled = entries[^1];
                entries.RemoveAt(entries.Count - 1);
                if (entries.Count == 0)
                {
                    _idle.Remove(key);
                }
            }
        }

        DisposeAll(expired);
        if (pooled is not null)
        {
            return new Lease(this, key, pooled.Session, pooled.CreatedAt, reused: true);
        }

        // Taken before create runs, so time spent creating counts toward the total lifetime.
        long createdAt = _timestamp();
        return new Lease(this, key, create(), createdAt, reused: false);
    }

    private void Return(Lease lease)
    {
        bool retained = false;
        List<TSession> toClose;
        lock (_sync)
        {
            long now = _timestamp();
            toClose = RemoveExpired(now);
            if (!_disposed && !IsTooOld(lease.CreatedAt, now))
            {
                if (!_idle.TryGetValue(lease.Key, out var entries))
                {
                    entries = [];
                    _idle[lease.Key] = entries;
                }

                // At the cap the returned session is disposed; it does not displace an older idle
                // one.
                if (entries.Count < _maxIdlePerKey)
                {
                    entries.Add(new Entry(lease.Session, lease.CreatedAt, now));
                    retained = true;
                }
                else if (entries.Count == 0)
                {
                    // Reached only when the cap is zero; drops the empty list just added so no
                    // empty keys linger.
                    _idle.Remove(lease.Key);
                }
            }
        }

        DisposeAll(toClose);
        if (!retained)
        {
            lease.Session.Dispose();
        }
    }

    /// <summary>
    /// Caller must hold _sync. Keys are copied because removing from the dictionary while
    /// enumerating it would throw, and each list is walked backwards so RemoveAt does not skip
    /// entries. Removed sessions are returned for disposal after the lock is released.
    /// </summary>
    private List<TSession> RemoveExpired(long now)
    {
        List<TSession> sessions = [];
        foreach (string key in _idle.Keys.ToArray())
        {
            List<Entry> entries = _idle[key];
            for (int index = entries.Count - 1; index >= 0; index--)
            {
                Entry entry = entries[index];
                // Comparisons are strict: with a 30-second idle lifetime, a session returned at
                // 10s is expired at 45s (35 > 30) but kept at exactly 40s.
                if (IsTooOld(entry.CreatedAt, now) || Elapsed(entry.ReturnedAt, now) > _idleLifetime)
                {
                    sessions.Add(entry.Session);
                    entries.RemoveAt(index);
                }
            }

            if (entries.Count == 0)
            {
                _idle.Remove(key);
            }
        }

        return sessions;
    }

    private bool IsTooOld(long createdAt, long now) => Elapsed(createdAt, now) > _maxLifetime;

    /// <summary>
    /// Tick difference divided by ticks per second; a difference of 2 × Frequency gives 2 seconds.
    /// </summary>
    private static TimeSpan Elapsed(long from, long to) =>
        TimeSpan.FromSeconds((to - from) / (double)Stopwatch.Frequency);

    private static void DisposeAll(List<TSession> sessions)
    {
        foreach (var session in sessions)
        {
            session.Dispose();
        }
    }

    /// <summary>
    /// Repeat calls return at once. Leases still outstanding are disposed when they come back,
    /// because Return sees _disposed.
    /// </summary>
    public void Dispose()
    {
        List<TSession> sessions;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            sessions = _idle.Values.SelectMany(entries => entries).Select(entry => entry.Session).ToList();
            _idle.Clear();
        }

        DisposeAll(sessions);
    }

    private sealed record Entry(TSession Session, long CreatedAt, long ReturnedAt);

    /// <summary>
    /// Disposing returns the session to the pool once; calling Discard first makes Dispose destroy
    /// the session instead, so it is never reused.
    /// </summary>
    public sealed class Lease : IDisposable
    {
        private readonly UapkiSessionPool<TSession> _pool;
        private bool _discarded;
        private bool _disposed;

        internal Lease(UapkiSessionPool<TSession> pool, string key, TSession session, long createdAt, bool reused)
        {
            _pool = pool;
            Key = key;
            Session = session;
            CreatedAt = createdAt;
            Reused = reused;
        }

        public string Key { get; }
        public TSession Session { get; }
        public bool Reused { get; }
        internal long CreatedAt { get; }

        public void Discard() => _discarded = true;

        /// <summary>
        /// Later calls do nothing, so a session cannot be returned twice.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_discarded)
            {
                Session.Dispose();
            }
            else
            {
                _pool.Return(this);
            }
        }
    }
}
