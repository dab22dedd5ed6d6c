using System.Diagnostics.CodeAnalysis;

using OblaRo.Graphics.Extensions.Media;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Media;

/// <summary>
/// Provides process-wide retained access to session state.
/// </summary>
/// <remarks>
/// Sessions are retained even when no lease is currently held, so recently
/// prepared or previously played media can be reacquired without rebuilding
/// their source state. Access takes a lease and disposes it when that work is
/// complete, normally inside a <c>await using var</c> scope. Still-image
/// sessions are shared by descriptor alone.
/// Owner and instance identity remain explicit partitioning for separate
/// playback contexts.
/// </remarks>
public sealed class SessionRegistry : AsyncDisposable, ISessionRegistry, ISessionLeaseProvider
{
    private readonly object _gate = new();
    private readonly Dictionary<SessionLeaseAcquisitionKey, SessionEntry> _entries = [];
    /// <summary>
    /// Applies only to EvictUnusedSessions. Evict and Clear pass a zero age.
    /// </summary>
    private readonly TimeSpan _idleEvictionAge = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Entries already removed from the map whose disposal waits until they are no longer leased.
    /// </summary>
    private readonly List<SessionEntry> _retiredEntries = [];

    /// <summary>
    /// Initializes a new <see cref="SessionRegistry"/> instance.
    /// </summary>
    /// <param name="mediaContext">Platform services used by media sessions.</param>
    public SessionRegistry(IMediaSessionContext mediaContext)
    {
        MediaSessionContext = mediaContext;
    }

    private IMediaSessionContext MediaSessionContext { get; }

    /// <summary>
    /// Reports whether a descriptor requires timed playback rather than a still-image session.
    /// </summary>
    /// <param name="media">The media descriptor to classify.</param>
    public static bool IsDynamic(MediaDescriptor media)
        => media.IsTimeBased();

    /// <summary>
    /// Acquires a retained shared session for the supplied descriptor key. The caller must dispose the lease.
    /// </summary>
    public SessionLease AcquireLease(MediaDescriptor media, SizeI? resolution = default)
        => AcquireLease(media, resolution, owner: null, instance: null);

    /// <summary>
    /// Acquires a retained shared session, optionally scoping playback
    /// sessions to an owner and instance. The caller must dispose the lease.
    /// </summary>
    public SessionLease AcquireLease(MediaDescriptor media, SizeI? resolution, SessionOwner? owner, string? instance)
    {
        ThrowIfDisposed();

        // Rotation is cleared before keying, so the same file requested at different rotations
        // shares one session.
        media = NormalizeForSession(media);

        // Timed media must name an owner, or the call throws before any entry is created.
        if (IsDynamic(media))
        {
            // Playback sessions are real-time resources end to end:
            // the frame/prefetch decode tasks run under the owning
            // host's presentation clock and shutdown scope, and a
            // cross-host share would interleave two hosts' decode work
            // and playback position. Contexts scope them explicitly.
            if (owner is not { })
            {
                throw new InvalidOperationException(
                    $"Dynamic media session '{media}' requires a session owner — playback sessions " +
                    "are never shared across hosts. Acquire through a host's frame/prefetch path, " +
                    "or pass the owning host's SessionOwner explicitly.");
            }
        }
        else
        {
            // Imaging sessions share by descriptor alone.
            owner = null;
            instance = null;
        }

        // A missing resolution defaults to 1080. Every size is then snapped to the context's
        // nearest supported resolution, so keys vary only across that supported set.
        var descriptorSize = resolution ?? new SizeI(1080);
        descriptorSize = MediaSessionContext.GetNearestMediaResolution(descriptorSize);

        // Partition by descriptor full-equality, ownership, and instance.
        // Reuse the lowest-height matching ready session at least as large as the
        // requested resolution; fall back to an unready compatible session when
        // no ready one qualifies.
        var key = new SessionLeaseAcquisitionKey(media, descriptorSize, owner, instance);

        SessionEntry? entry = null;
        SessionLease? lease = null;
        lock (_gate)
        {
            SessionLeaseAcquisitionKey? candidateKey = null;
            var candidateReady = false;

            foreach (var candidate in _entries.Keys)
            {
                // A candidate must be at least as large in both width and height. A wider but
                // shorter session never serves a taller request.
                if (candidate.Descriptor != media
                    || candidate.Owner != owner
                    || candidate.Instance != instance
                    || candidate.Resolution.Width < descriptorSize.Width
                    || candidate.Resolution.Height < descriptorSize.Height)
                {
                    continue;
                }

                // Ranking rule: a ready session beats an unready one. Between two of the same
                // readiness, the lower height wins, and equal heights keep the one found first.
                // Example: the request snaps to 1080 and the matches are ready 2160, ready 1440
                // and unready 1080. The ready 1440 is leased.
                var candidateEntryReady = _entries[candidate].Session.InitializeTask.IsCompletedSuccessfully;
                if (candidateKey is not null
                    && ((!candidateEntryReady && candidateReady)
                        || (candidateEntryReady == candidateReady
                            && candidate.Resolution.Height >= candidateKey.Resolution.Height)))
                {
                    continue;
                }

                candidateKey = candidate;
                candidateReady = candidateEntryReady;
            }

            if (candidateKey is not null)
            {
                entry = _entries[candidateKey];
                // A null lease means this entry no longer hands out leases. It is dropped from the
                // map, and a fresh entry is created under the requested key rather than the
                // candidate's larger one.
                lease = entry.TryAcquireLease();
                if (lease is null)
                {
                    _entries.Remove(candidateKey);
                }
            }

            if (lease is null)
            {
                entry = CreateEntry(key);
                _entries.Add(key, entry);
                lease = entry.TryAcquireLease();
            }
        }

        // Runs after the gate is released, so starting initialization never happens while other
        // registry calls are blocked. A reused entry that is already initializing or ready goes
        // through the same call.
        entry!.Session.EnsureInitialized(entry.SessionContext);

        return lease!;
    }

    /// <summary>
    /// Attempts to lease the highest-resolution retained, initialized static
    /// image session for the descriptor path. Timed descriptors and retained
    /// entries still initializing are unavailable for this CPU probe path.
    /// </summary>
    /// <param name="media">The media descriptor.</param>
    /// <param name="lease">
    /// When this method returns <see langword="true"/>, the lease that the caller must dispose.
    /// </param>
    public bool TryAcquireBestRasterized(MediaDescriptor media, [NotNullWhen(true)] out SessionLease? lease)
    {
        ThrowIfDisposed();

        media = NormalizeForSession(media);
        lease = null;

        lock (_gate)
        {
            SessionLeaseAcquisitionKey? candidateKey = null;

            foreach (var candidate in _entries.Keys)
            {
                // This probe path considers only unowned sessions that already hold a decoded
                // image. It applies no minimum size and takes the greatest height, keeping the
                // first found on ties. It never creates an entry, and a refused lease simply
                // yields false.
                if (candidate.Descriptor != media
                    || candidate.Owner is not null
                    || candidate.Instance is not null
                    || _entries[candidate].Session is not IImageSource { Image: not null }
                    || candidateKey is not null && candidate.Resolution.Height <= candidateKey.Resolution.Height)
                {
                    continue;
                }

                candidateKey = candidate;
            }

            if (candidateKey is not null)
            {
                lease = _entries[candidateKey].TryAcquireLease();
            }
        }

        return lease is not null;
    }

    /// <summary>
    /// Evicts every registered session whose descriptor path names the given file, regardless
    /// of resolution, and returns the number evicted. Eviction only disposes sessions with
    /// no outstanding lease.
    /// </summary>
    /// <param name="mediaPath">The media file path whose sessions are evicted.</param>
    public Task<int> Evict(string mediaPath)
        => EvictInternal(TimeSpan.Zero, mediaPath);

    /// <summary>
    /// Evicts retained sessions that have not been used for the registry's idle window and have no
    /// outstanding lease, returning the number evicted.
    /// </summary>
    public Task<int> EvictUnusedSessions()
        => EvictInternal(_idleEvictionAge, mediaPath: null);

    /// <summary>
    /// Evicts all unleased retained sessions. Use on platform warning/termination
    /// callbacks when holding GPU/media resources longer would risk app suspension.
    /// </summary>
    public Task Clear()
        => EvictInternal(TimeSpan.Zero, mediaPath: null);

    /// <summary>
    /// Discards faulted registry entries whose session faulted on a missing file
    /// and whose source file is now available again, returning the number retired.
    /// </summary>
    public async Task<int> RetireRecoveredFaults()
    {
        ThrowIfDisposed();

        List<KeyValuePair<SessionLeaseAcquisitionKey, SessionEntry>>? recoveredEntries = null;

        lock (_gate)
        {
            foreach (var kvp in _entries)
            {
                var session = kvp.Value.Session;

                if (session.State != SessionState.Faulted || !session.FaultedOnMissingFile)
                {
                    continue;
                }

                recoveredEntries ??= new List<KeyValuePair<SessionLeaseAcquisitionKey, SessionEntry>>();
                recoveredEntries.Add(kvp);
            }
        }

        var retired = 0;

        if (recoveredEntries is not null)
        {
            // One probe per distinct source path.
            var availabilityByPath = new Dictionary<string, bool>();
            var retireable = new List<KeyValuePair<SessionLeaseAcquisitionKey, SessionEntry>>();
            foreach (var candidate in recoveredEntries)
            {
                // Availability is cached per prepared path. Two faulted entries for one file at
                // 720 and 1080 cost a single probe.
                var preparedPath = MediaSessionContext.PreparePath(candidate.Value.Session.Descriptor.Path);
                if (!availabilityByPath.TryGetValue(preparedPath, out var isAvailable))
                {
                    isAvailable = MediaSessionContext.ProbeMedia(preparedPath) == MediaAvailability.Available;
                    availabilityByPath.Add(preparedPath, isAvailable);
                }

                if (isAvailable)
                {
                    retireable.Add(candidate);
                }
            }

            lock (_gate)
            {
                foreach (var (key, entry) in retireable)
                {
                    // Probing ran outside the gate, so the key may now map to a replacement entry.
                    // Only the exact entry that was probed is retired. A replacement under the
                    // same key is left alone.
                    if (_entries.TryGetValue(key, out var current) && ReferenceEquals(current, entry)
                        && entry.TryRetireFaulted())
                    {
                        _entries.Remove(key);
                        // Parked rather than disposed here, because the entry may still be leased.
                        // DisposeReleasedRetiredEntries tears it down once no lease remains.
                        _retiredEntries.Add(entry);
                        retired++;
                    }
                }
            }
        }

        await DisposeReleasedRetiredEntries();

        return retired;
    }

    private async Task<int> EvictInternal(TimeSpan idleEvictionAge, string? mediaPath)
    {
        ThrowIfDisposed();

        var utcNow = DateTimeOffset.UtcNow;
        // Prepared once per call. IsSameFile then matches the descriptor path in raw or prepared
        // form against both forms of the requested path.
        var preparedPath = mediaPath is null ? null : MediaSessionContext.PreparePath(mediaPath);
        List<SessionEntry>? evicted = null;
        List<SessionLeaseAcquisitionKey>? removedKeys = null;

        lock (_gate)
        {
            foreach (var (key, entry) in _entries)
            {
                // A null path means every entry is considered, and the age check alone decides.
                if (mediaPath is not null && !IsSameFile(entry.Session.Descriptor.Path, mediaPath, preparedPath!))
                {
                    continue;
                }

                if (!entry.TryRetire(utcNow, idleEvictionAge))
                {
                    continue;
                }

                removedKeys ??= [];
                removedKeys.Add(key);

                evicted ??= [];
                evicted.Add(entry);
            }

            if (removedKeys is not null)
            {
                foreach (var key in removedKeys)
                {
                    _entries.Remove(key);
                }
            }
        }

        // Disposal is awaited after the lock is released. C# does not allow await inside a lock
        // block.
        if (evicted is not null)
        {
            await DisposeEntries(evicted);
        }

        await DisposeReleasedRetiredEntries();

        return evicted?.Count ?? 0;
    }

    /// <summary>
    /// Finds this owner's stale audiovisual and clip sessions: ready sessions
    /// whose file is gone, and faulted sessions whose file is available again.
    /// </summary>
    public Task<StaleSessions> FindStale(
             SessionOwner owner,
             IReadOnlyCollection<string>? mediaPaths = null,
             IReadOnlyCollection<IAudiovisualSessionPlayer>? keep = null)
    {
        ThrowIfDisposed();

        // Phase 1 — snapshot the candidates under the gate: this owner's
        // audiovisual and clip sessions that are ready, or faulted with a
        // gone-file fault.
        List<StaleSessions.Item>? candidates = null;

        // The (key, entry) pairs are the contract — never the key alone: a
        // superseding add can replace a stale entry under the same key
        // while dispose is in flight, and retiring by key alone would then
        // dispose the innocent replacement.
        lock (_gate)
        {
            foreach (var (key, entry) in _entries)
            {
                // Only this owner's audiovisual and clip sessions qualify. Still images and models
                // are never reported here.
                if (key.Owner != owner || key.Descriptor is not (MediaDescriptor.Audiovisual or MediaDescriptor.Clip))
                {
                    continue;
                }

                var session = entry.Session;
                bool isReady;
                if (session.State == SessionState.Ready)
                {
                    isReady = true;
                }
                else if (session.State == SessionState.Faulted
                         && MediaFault.FromSessionFault(key.Descriptor, session.Exception).Kind is MediaFaultKind.Missing)
                {
                    isReady = false;
                }
                else
                {
                    continue;
                }

                // Sessions whose live player the caller keeps are left alone.
                if (keep is not null && session is IPlaybackSource { Player: { } player } && keep.Contains(player))
                {
                    continue;
                }

                var preparedPath = MediaSessionContext.PreparePath(key.Descriptor.Path);

                // An explicit request (placement playback start) never
                // touches unnamed sessions, whatever their age.
                if (mediaPaths is not null && !NamesFile(mediaPaths, key.Descriptor.Path, preparedPath))
                {
                    continue;
                }

                candidates ??= [];
                candidates.Add(new StaleSessions.Item(key, entry, preparedPath, isReady));
            }
        }

        if (candidates is null)
        {
            // With no candidates, a completed task is returned and no probe is scheduled.
            return Task.FromResult(StaleSessions.None);
        }

        // Phase 2 — probe each distinct path once, off the gate.
        return Task.Run(
            () =>
            {
                var availabilityByPath = new Dictionary<string, MediaAvailability>();
                var result = new List<StaleSessions.Item>();

                foreach (var candidate in candidates)
                {
                    if (!availabilityByPath.TryGetValue(candidate.PreparedPath, out var availability))
                    {
                        availability = MediaSessionContext.ProbeMedia(candidate.PreparedPath);
                        availabilityByPath[candidate.PreparedPath] = availability;
                    }

                    // A ready session is stale when its file is gone. A gone-file fault is stale
                    // once the file is available again. Any other probe result keeps the session.
                    if (candidate.IsReady ? availability == MediaAvailability.Gone : availability == MediaAvailability.Available)
                    {
                        result.Add(candidate);
                    }
                }

                return result.Count == 0 ? StaleSessions.None : new StaleSessions(result);
            });
    }

    /// <summary>
    /// Reports whether any of the host's descriptors name the candidate file, by
    /// the descriptor's stored path or its canonical prepared path.
    /// </summary>
    private bool NamesFile(
        IReadOnlyCollection<string> mediaPaths,
        string descriptorPath,
        string preparedDescriptorPath)
    {
        foreach (var mediaPath in mediaPaths)
        {
            if (mediaPath == descriptorPath
                || mediaPath == preparedDescriptorPath
                || MediaSessionContext.PreparePath(mediaPath) == preparedDescriptorPath)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Removes the entries in a probed <see cref="StaleSessions"/> snapshot,
    /// keeping any whose key no longer maps to them — a superseding add,
    /// timestamp touch, or fault-retirement between the calls owns the key
    /// instead — and returns what was retired.
    /// </summary>
    public RetiredSessions RetireStale(StaleSessions stale)
    {
        ThrowIfDisposed();

        if (stale.Count == 0)
        {
            return RetiredSessions.None;
        }

        var utcNow = DateTimeOffset.UtcNow;
        List<SessionEntry>? retired = null;

        lock (_gate)
        {
            // Two passes: clip sessions retire and release their source
            // first, then the remaining sessions retire.
            for (var pass = 0; pass < 2; pass++)
            {
                foreach (var item in stale.Items)
                {
                    // Clips belong to the first pass, everything else to the second.
                    if ((item.Entry.Session is ClipPlaybackSession) != (pass == 0))
                    {
                        continue;
                    }

                    // Re-checked under the gate, in the same critical
                    // section as the retirement, so concurrent calls can
                    // retire an item at most once.
                    if (_entries.TryGetValue(item.Key, out var current)
                        && ReferenceEquals(current, item.Entry)
                        && item.Entry.TryRetire(utcNow, TimeSpan.Zero))
                    {
                        // A clip obtains its source through OwnedSessionLeaseProvider under the
                        // clip's own owner and instance. Its source can therefore sit in the same
                        // stale set. Retiring clips in the first pass releases that source before
                        // the second pass reaches it.
                        _entries.Remove(item.Key);
                        (item.Entry.Session as ClipPlaybackSession)?.ReleaseSource();
                        (retired ??= []).Add(item.Entry);
                    }
                }
            }
        }

        return retired is null ? RetiredSessions.None : new RetiredSessions(retired);
    }

    private bool IsSameFile(string descriptorPath, string mediaPath, string preparedPath)
    {
        if (descriptorPath == mediaPath)
        {
            return true;
        }

        var preparedDescriptorPath = MediaSessionContext.PreparePath(descriptorPath);
        return preparedDescriptorPath == mediaPath || preparedDescriptorPath == preparedPath;
    }

    /// <summary>
    /// Clears the entries.
    /// </summary>
    protected override Task DisposeAsyncCore()
        => Clear();

    /// <summary>
    /// Normalizes rotation in a media descriptor before it is
    /// partitioned into a session or lease registry.
    /// </summary>
    private static MediaDescriptor NormalizeForSession(MediaDescriptor media)
        => media switch
        {
            MediaDescriptor.Image { RotationDegrees: not 0 } image => image with { RotationDegrees = 0 },
            MediaDescriptor.Audiovisual { RotationDegrees: not 0 } audiovisual => audiovisual with { RotationDegrees = 0 },
            MediaDescriptor.Clip { RotationDegrees: not 0 } clip => clip with { RotationDegrees = 0 },
            _ => media
        };

    /// <summary>
    /// Order matters. PDF-backed images must match before plain images, and animated models before
    /// plain models. Any descriptor not listed gets a color-square imaging session.
    /// </summary>
    private SessionEntry CreateEntry(SessionLeaseAcquisitionKey key)
        => key.Descriptor switch
        {
            MediaDescriptor.PdfDocument descriptor => new SessionEntry(new PdfDocumentSession(descriptor), MediaSessionContext),
            MediaDescriptor.Image descriptor when descriptor.IsPdf() => new SessionEntry(new PdfPageImagingSession(descriptor, key.Resolution, this), MediaSessionContext),
            MediaDescriptor.Image descriptor => new SessionEntry(new ImagingSession(descriptor, key.Resolution), MediaSessionContext),
            MediaDescriptor.Audiovisual descriptor => new SessionEntry(new PlaybackSession(descriptor), MediaSessionContext),
            MediaDescriptor.Clip descriptor => new SessionEntry(new ClipPlaybackSession(descriptor, new OwnedSessionLeaseProvider(this, key.Owner, key.Instance)), MediaSessionContext),
            MediaDescriptor.Model { IsAnimated: true } descriptor => new SessionEntry(new ModelPlaybackSession(descriptor, this), MediaSessionContext),
            MediaDescriptor.Model descriptor => new SessionEntry(new ModelSession(descriptor), MediaSessionContext),
            _ => new SessionEntry(new ColorSquareImagingSession(key.Descriptor), MediaSessionContext)
        };

    /// <summary>
    /// Final teardown of retired entries that have no outstanding lease.
    /// Entries with a still-held lease are deferred and retried on the next
    /// registry operation.
    /// </summary>
    private async Task DisposeReleasedRetiredEntries()
    {
        // Repeats until a scan under the gate finds no unleased retired entry. Leases released
        // while the previous batch was disposing are then picked up in the same call.
        while (true)
        {
            List<SessionEntry>? disposable = null;

            lock (_gate)
            {
                // Walks backwards so RemoveAt never shifts an index still to be visited.
                for (var index = _retiredEntries.Count - 1; index >= 0; index--)
                {
                    if (_retiredEntries[index].IsLeased)
                    {
                        continue;
                    }

                    disposable ??= [];
                    disposable.Add(_retiredEntries[index]);
                    _retiredEntries.RemoveAt(index);
                }
            }

            if (disposable is null)
            {
                return;
            }

            await DisposeEntries(disposable);
        }
    }

    /// <summary>
    /// Each disposal is isolated. A throwing session neither stops the rest of the list nor
    /// surfaces to the registry call that triggered it.
    /// </summary>
    internal static async Task DisposeEntries(IReadOnlyList<SessionEntry> entries)
    {
        foreach (var entry in entries)
        {
            try
            {
                await entry.DisposeSession();
            }
            catch
            {
                // One disposal failure must not leak the rest, nor
                // poison the registry's other operations.
            }
        }
    }

    /// <summary>
    /// Partition key for retained session entries: descriptor, resolution,
    /// owner, and instance, compared by value.
    /// </summary>
    internal sealed record SessionLeaseAcquisitionKey(
        MediaDescriptor Descriptor,
        SizeI Resolution,
        SessionOwner? Owner = null,
        string? Instance = null
    );

    private sealed class OwnedSessionLeaseProvider : ISessionLeaseProvider
    {
        private readonly SessionRegistry _registry;
        private readonly SessionOwner? _owner;
        private readonly string? _instance;

        public OwnedSessionLeaseProvider(SessionRegistry registry, SessionOwner? owner, string? instance)
        {
            _registry = registry;
            _owner = owner;
            _instance = instance;
        }

        /// <summary>
        /// Carries the clip's owner and instance into every acquisition. Timed sources then meet
        /// the owner requirement and stay in the clip's partition. Still-image sources still drop
        /// both and are shared.
        /// </summary>
        public SessionLease AcquireLease(MediaDescriptor key, SizeI? resolution = default)
            => _registry.AcquireLease(key, resolution, _owner, _instance);
    }
}
