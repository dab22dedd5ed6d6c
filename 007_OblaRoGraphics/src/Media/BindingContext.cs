/*
 * Resolves media bindings against a shared session registry and manages the lifetime of the
 * sessions behind them. The constructor builds a prefetch cache over that registry, then a
 * prefetch coordinator over the cache, so prefetch hints and bindings go through the same
 * sessions. ResolveBinding acquires a lease, checks that the session can supply the requested
 * resource kind and is ready, and otherwise may swap in a rasterized fallback. Retiring stale
 * sessions releases the cache's leases before the registry retires them, and disposal tears down
 * the cache before the registry.
 */
using OblaRo.Graphics.Media.Prefetch;
using OblaRo.Spatial;


namespace OblaRo.Graphics.Media;


public class BindingContext
    : AsyncDisposable, IBindingContext
{
    protected SessionRegistry Sessions { get; }

    protected PrefetchCoordinator Prefetch { get; }
    /// <summary>
    /// Kept beside the coordinator so that retirement and disposal can reach the cache directly.
    /// </summary>
    readonly PrefetchCache _prefetchCache;



    public BindingContext(SessionRegistry registry)
    {
        Sessions = registry;

        _prefetchCache = new PrefetchCache(registry);
        Prefetch = new PrefetchCoordinator(_prefetchCache);
    }

    public Task<int> UnloadMedia(string path)
    {
        return Sessions.Evict(path);
    }

    public Task<StaleSessions> FindStaleSessions(
        SessionOwner owner,
        IReadOnlyCollection<string>? mediaPaths = null,
        IReadOnlyCollection<IAudiovisualSessionPlayer>? keep = null)
    {
        return Sessions.FindStale(owner, mediaPaths, keep);
    }

    public RetiredSessions RetireStaleSessions(StaleSessions stale)
    {
        // An empty stale set returns at once, without touching the cache or the registry.
        if (stale.Count == 0)
            return RetiredSessions.None;

        // The prefetch cache drops its own leases on the stale sessions first, then the registry
        // retires them.
        _prefetchCache.ReleaseLeases(stale);
        return Sessions.RetireStale(stale);
    }

    public BindingResolution ResolveBinding(
        BindingRequest request,
        SessionOwner? owner,
        out SessionLease? lease)
    {
        lease = null;

        try
        {
            // lease
            SizeI? outputResolutionHint = null;
            // Only image descriptors with a known output resolution pass a size hint; every other
            // case acquires with a null hint.
            if (request.Descriptor is MediaDescriptor.Image && request.KnownOutputResolution is { } resolution)
                outputResolutionHint = resolution;

            // Dynamic descriptors are leased per media instance taken from the visual key; all
            // others pass a null instance.
            var instance = SessionRegistry.IsDynamic(request.Descriptor)
                ? request.VisualKey.GetMediaInstance()
                : null;

            // The out lease is set here, so every later return hands this lease (or its
            // replacement) to the caller.
            lease = Sessions.AcquireLease(request.Descriptor, outputResolutionHint, owner, instance);

            var source = lease.Session;

            // validate
            var imageTextureSource = request.Kind is ResourceKind.Fill && source is IImageSource;
            var playbackTextureSource = request.Kind is ResourceKind.Fill && source is IPlaybackSource;
            var modelTextureSource = request.Kind is ResourceKind.Fill && source is IModelSource;
            var boundsSource = request.Kind is ResourceKind.Bounds && source is IBoundsSource;
            var geometrySource = request.Kind is ResourceKind.Geometry && source is IGeometrySource;
            // The session must suit the requested kind and be Ready; for example, a ready image
            // source asked for Bounds is not ready. A Clip request matches none of these checks.
            var ready = (
                     imageTextureSource
                  || playbackTextureSource
                  || modelTextureSource
                  || boundsSource
                  || geometrySource
                ) && source.State == SessionState.Ready;

            // An image or model source that reports Ready but has no image or model yet still
            // counts as not ready.
            if (ready && imageTextureSource && source is IImageSource { Image: null })
                ready = false;

            if (ready && modelTextureSource && source is IModelSource { Model: null })
                ready = false;

            if (!ready)
            {
                var faulted = source.State == SessionState.Faulted;

                var fault = faulted
                    ? MediaFault.FromSessionFault(request.Descriptor, source.Exception)
                    : null;

                // Only an image fill can fall back: the original lease is disposed and the out
                // lease becomes the rasterized one. IsInterim makes RenderRevision negative, so
                // revision 3 renders as -4. A faulted source with a fallback is still final.
                if (    request.Kind == ResourceKind.Fill
                     && source is IImageSource _
                     && Sessions.TryAcquireBestRasterized(request.Descriptor, out var rasterFallback))
                {
                    lease.Dispose();
                    lease = rasterFallback;

                    return new BindingResolution()
                    {
                        Request = request,
                        State = BindingState.Resolved,
                        Content = rasterFallback.Session,
                        IsInterim = true,
                        IsFinal = faulted,
                        Fault = fault,
                    };
                }

                // With no fallback, a faulted source gives Faulted and final; anything else gives
                // Unresolved, not final, and no fault.
                return new BindingResolution()
                {
                    Request = request,
                    State = faulted ? BindingState.Faulted : BindingState.Unresolved,
                    Content = null,
                    IsFinal = faulted,
                    Fault = fault,
                };
            }

            // success
            var completed = source.InitializeTask.IsCompletedSuccessfully;

            // A ready session whose initialization has not yet completed successfully resolves but
            // is not final, so the binding can be resolved again later.
            return new ()
            {
                Request = request,
                State = BindingState.Resolved,
                Content = source,
                IsFinal = completed,
            };
        }
        catch (ArgumentException)
        {
            // An ArgumentException anywhere above yields Unresolved with no content, no fault and
            // not final.
            return new ()
            {
                Request = request,
                State = BindingState.Unresolved,
                Content = null,
            };
        }
    }

    public void AddPrefetchHints(
        IReadOnlyList<PrefetchHint> hints,
        PrefetchScope scope)
    {
        // The hints are copied into a new collection expression before being handed on, with the
        // default value as the last argument.
        Prefetch.ApplyHints([.. hints], scope, default);
    }

    public async Task<int> EvictUnusedSessions()
    {
        // Recovered faults are retired first, then unused sessions are evicted; the returned count
        // is the sum of both.
        var removed = await Sessions.RetireRecoveredFaults();

        removed += await Sessions.EvictUnusedSessions();

        return removed;
    }

    protected override async Task DisposeAsyncCore()
    {
        // Base disposal runs first, then the cache, then the registry the cache was built over.
        await base.DisposeAsyncCore();

        await _prefetchCache.DisposeAsync();
        await Sessions.DisposeAsync();
    }
}
