/*
 * Caches pre-initialized media session leases per prefetch key, so later playback can pick up
 * sessions that are already loaded. Scopes retain and release entries. QueueAsync loads a queued
 * entry, with at most five loads at once, and gives the lease to the entry only if some scope
 * still holds it when initialization ends. CancelIfUnretained stops or drops entries that no scope
 * holds, and Trim evicts unheld ready entries above 25. Entry and in-flight state changes under
 * one lock, while token cancellation and lease disposal run after the lock is left.
 */
using System.Collections.Concurrent;

namespace OblaRo.Graphics.Media.Prefetch;

public class PrefetchCache : AsyncDisposable
{
    /// <summary>
    /// Guards both dictionaries and the entry fields; every read or write of them in this class
    /// happens inside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<PrefetchEntryKey, PrefetchCacheEntry> _entries = new();
    /// <summary>
    /// Maps a key to the token source of the load running for it; while a source is registered,
    /// QueueAsync starts no second load for that key.
    /// </summary>
    private readonly Dictionary<PrefetchEntryKey, CancellationTokenSource> _inFlight = new();
    private readonly SessionRegistry _sessions;
    /// <summary>
    /// Caps concurrent session initializations at five; further loads wait in QueueAsync and can
    /// still be cancelled by their token.
    /// </summary>
    private readonly SemaphoreSlim _workSemaphore;
    /// <summary>
    /// Soft limit used by Trim; queued, loading and still-held entries are never evicted, so the
    /// count can stay above it.
    /// </summary>
    private readonly int _maxEntryCount;

    public PrefetchCache(SessionRegistry registry)
    {
        _sessions = registry;
        _maxEntryCount = 25;
        const int MaxParallel = 5;

        _workSemaphore = new SemaphoreSlim(MaxParallel);
    }

    /// <summary>
    /// Scans every entry for a matching descriptor whose lease session is of type T and returns the
    /// first found in dictionary order. Only entries that hold a lease can match, which here means
    /// loaded entries not yet detached by cancel, trim, a stale sweep or disposal.
    /// </summary>
    public bool TryGet<T>(MediaDescriptor descriptor, out T value)
        where T : IMediaSession
    {
        lock (_gate)
        {
            foreach (var entry in _entries.Values)
            {
                if (entry.Descriptor == descriptor
                    && entry.Lease?.Session is T typed)
                {
                    value = typed;
                    return true;
                }
            }
        }
        value = default!;
        return false;
    }

    /// <summary>
    /// Marks the scope as a holder and creates a Queued entry when none exists, but starts no load;
    /// QueueAsync does that. Priority only rises here: a request below the entry's current priority
    /// leaves it unchanged.
    /// </summary>
    public void Retain(PrefetchRequest request, PrefetchScope scope)
    {
        var key = PrefetchEntryKey.For(request, scope);

        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var entry)) {
                entry = new () {
                    Key = key,
                    State = PrefetchEntryState.Queued,
                    Priority = request.Priority,
                };
                _entries[key] = entry;
            }

            entry.RetainedByScopes.Add(scope);

            if (request.Priority > entry.Priority)
            {
                entry.Priority = request.Priority;
            }
        }
    }

    /// <summary>
    /// Only drops the scope from the holder set; the entry and any lease stay until
    /// CancelIfUnretained, Trim or disposal removes them.
    /// </summary>
    public void Release(PrefetchRequest request, PrefetchScope scope)
    {
        var key = PrefetchEntryKey.For(request, scope);

        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var entry))
            {
                entry.RetainedByScopes.Remove(scope);
            }
        }
    }

    /// <summary>
    /// Acts only when the entry exists and no scope holds it. A queued or loading entry is marked
    /// Canceled and its token source is taken out, so the running QueueAsync removes the entry
    /// itself; in any other state the lease is detached and the entry removed at once.
    /// </summary>
    public void CancelIfUnretained(PrefetchRequest request, PrefetchScope scope)
    {
        var key = PrefetchEntryKey.For(request, scope);

        CancellationTokenSource? inFlightCts = null;
        SessionLease? orphanedLease = null;

        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var entry))
                return;

            if (entry.RetainedByScopes.Count > 0)
                return;

            switch (entry.State)
            {
                case PrefetchEntryState.Queued or PrefetchEntryState.Loading:
                    if (_inFlight.TryGetValue(key, out inFlightCts))
                        _inFlight.Remove(key);
                    entry.State = PrefetchEntryState.Canceled;
                    break;

                default:
                    orphanedLease = entry.Lease;
                    entry.Lease = null;
                    _entries.Remove(key);
                    break;
            }
        }

        // Cancellation and disposal run after the lock is released, so token callbacks and lease
        // teardown triggered here run outside the gate.
        try
        {
            inFlightCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The load already finished and its finally disposed the token source.
        }
        inFlightCts?.Dispose();
        orphanedLease?.Dispose();
    }

    /// <summary>
    /// Callers must Retain the scope first: if no scope holds the entry when initialization
    /// finishes, the entry is removed and the lease disposed. A Ready or Loading entry makes the
    /// call return at once; Failed or Canceled entries are reset to Queued and loaded again.
    /// </summary>
    public async Task QueueAsync(
        PrefetchRequest request,
        PrefetchScope scope,
        CancellationToken ct)
    {
        // Dynamic sources are skipped unless the scope has an owner.
        if (SessionRegistry.IsDynamic(request.Descriptor) && !scope.Owner.HasValue)
            return;

        var key = PrefetchEntryKey.For(request, scope);

        CancellationTokenSource linkedCts;

        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var entry))
            {
                if (entry.State is PrefetchEntryState.Ready or PrefetchEntryState.Loading)
                    return;

                entry.State = PrefetchEntryState.Queued;
                entry.Priority = request.Priority;
            }
            else
            {
                _entries[key] = new PrefetchCacheEntry
                {
                    Key = key,
                    State = PrefetchEntryState.Queued,
                    Priority = request.Priority,
                };
            }

            // A registered source means an earlier call for this key is still running, possibly
            // waiting on the semaphore; that call finishes the entry, so this one stops after
            // updating state and priority.
            if (_inFlight.ContainsKey(key))
                return;

            // Linked to the caller's token so the caller or CancelIfUnretained can stop the
            // semaphore wait. The initialization await below does not take this token, so a cancel
            // during loading is seen only when the completion check finds the entry Canceled.
            linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _inFlight[key] = linkedCts;
        }

        SessionLease? lease = null;
        var acquired = false;
        try
        {
            await _workSemaphore.WaitAsync(linkedCts.Token).ConfigureAwait(false);
            acquired = true;

            lock (_gate)
            {
                // Skipped if the entry was removed meanwhile; the completion check below then
                // disposes the lease.
                if (_entries.TryGetValue(key, out var entry))
                    entry.State = PrefetchEntryState.Loading;
            }

            // Pin on the prefetch boundary; the entry holds the lease until
            // cancel/evict. Owner-scoped, so a dynamic source reuses (or
            // immediately releases) the operator's live lease instead of
            // building a detached prefetch-only session.
            lease = _sessions.AcquireLease(request.Descriptor, null, key.Owner, key.Instance);
            await lease.Session.InitializeTask.ConfigureAwait(false);

            lock (_gate)
            {
                // The lease is kept only if the entry still exists, is not Canceled and is still
                // held by a scope. An entry that already has a lease keeps it, and the new one
                // stays local and is disposed in finally.
                if (_entries.TryGetValue(key, out var entry)
                    && entry.State != PrefetchEntryState.Canceled
                    && entry.RetainedByScopes.Count > 0)
                {
                    if (entry.Lease is null)
                    {
                        entry.Lease = lease;
                        lease = null; // ownership transferred, don't dispose below
                    }
                    entry.State = PrefetchEntryState.Ready;
                }
                else
                {
                    // Released (or unknown) while we initialized: drop the
                    // entry; the finally below disposes our lease.
                    _entries.Remove(key);
                }

                // Removes the registration only if it is still this call's source;
                // CancelIfUnretained may have taken it and a newer QueueAsync may have registered
                // its own.
                RemoveOwnInFlight(key, linkedCts);
            }
            // A newly Ready entry can push the count over the limit.
            Trim();
        }
        catch (OperationCanceledException)
        {
            // An unheld entry is dropped; a held one goes back to Queued so a later QueueAsync can
            // load it again.
            lock (_gate)
            {
                if (_entries.TryGetValue(key, out var entry))
                {
                    if (entry.RetainedByScopes.Count == 0)
                        _entries.Remove(key);
                    else
                        entry.State = PrefetchEntryState.Queued;
                }
                RemoveOwnInFlight(key, linkedCts);
            }
        }
        catch (Exception ex)
        {
            Log.Warning($"Media prefetch failed ({request.Descriptor}): {ex.Message}",
                LogAspect.Media_Lifecycle, ex.ToString());
            // Any other failure, from lease acquisition or initialization, marks the entry Failed;
            // a later QueueAsync resets it to Queued.
            lock (_gate)
            {
                if (_entries.TryGetValue(key, out var entry))
                {
                    entry.State = PrefetchEntryState.Failed;
                }
                RemoveOwnInFlight(key, linkedCts);
            }
        }
        finally
        {
            // The slot is released only after a successful wait, so a cancelled wait does not
            // raise the count above five. The lease is non-null here only when no entry took it.
            if (acquired)
                _workSemaphore.Release();
            linkedCts.Dispose();
            lease?.Dispose();
        }
    }

    private void RemoveOwnInFlight(PrefetchEntryKey key, CancellationTokenSource own)
    {
        if (_inFlight.TryGetValue(key, out var current) && ReferenceEquals(current, own))
            _inFlight.Remove(key);
    }

    /// <summary>
    /// Detaches each lease whose session is in the stale set and marks its entry Failed so
    /// QueueAsync may reload it; leases are disposed after the lock. Returns how many were
    /// disposed, 0 for an empty set or no match.
    /// </summary>
    public int ReleaseLeases(StaleSessions stale)
    {
        if (stale.Count == 0)
            return 0;

        List<SessionLease>? disposing = null;
        lock (_gate)
        {
            foreach (var entry in _entries.Values)
            {
                var lease = entry.Lease;
                if (lease != null && stale.Contains(lease.Session))
                {
                    entry.Lease = null;
                    entry.State = PrefetchEntryState.Failed;
                    (disposing ??= []).Add(lease);
                }
            }
        }
        if (disposing == null)
            return 0;

        foreach (var lease in disposing)
            lease.Dispose();
        return disposing.Count;
    }

    public void Trim()
    {
        List<SessionLease>? disposing = null;
        lock(_gate) {
            // Evicts only Ready entries no scope holds, lowest priority first and then earliest
            // LastAccessedAt. With 28 entries the excess is 3, but if only one entry qualifies,
            // just that one goes and 27 remain.
            var excess = Math.Max(0, _entries.Count - _maxEntryCount);
            if(excess <= 0)
                return;

            foreach(var victim in _entries.Values
                .Where(x => x.State == PrefetchEntryState.Ready && x.RetainedByScopes.Count == 0)
                .OrderBy(x => x.Priority)
                .ThenBy(x => x.LastAccessedAt)
                .Take(excess)
                .ToList()) {
                _entries.Remove(victim.Key);
                var lease = victim.Lease;
                if (lease != null) {
                    victim.Lease = null;
                    (disposing ??= []).Add(lease);
                }
            }
        }

        if (disposing != null)
            foreach (var lease in disposing)
                lease.Dispose();
    }

    /// <summary>
    /// Snapshots and clears in-flight sources and leases under the lock, cancels and disposes them
    /// outside it, and disposes the semaphore last.
    /// </summary>
    protected override async Task DisposeAsyncCore()
    {
        List<CancellationTokenSource> inFlight;
        List<SessionLease> disposing;
        lock (_gate)
        {
            inFlight = [.. _inFlight.Values];
            _inFlight.Clear();

            disposing = [];
            foreach (var entry in _entries.Values)
            {
                var lease = entry.Lease;
                if (lease != null)
                {
                    entry.Lease = null;
                    disposing.Add(lease);
                }
            }
            _entries.Clear();
        }

        foreach (var cts in inFlight)
        {
            cts.Cancel();
            cts.Dispose();
        }

        foreach (var lease in disposing)
            lease.Dispose();

        _workSemaphore.Dispose();
        await base.DisposeAsyncCore();
    }
}
