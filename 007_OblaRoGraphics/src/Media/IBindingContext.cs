using OblaRo.Graphics.Media.Prefetch;

namespace OblaRo.Graphics.Media;

/// <summary>
/// Resolves visual bindings to leased media sessions, and keeps the session set fresh.
/// </summary>
public interface IBindingContext : IAsyncDisposable
{
    BindingResolution ResolveBinding(BindingRequest request, SessionOwner? owner, out SessionLease? lease);

    void AddPrefetchHints(IReadOnlyList<PrefetchHint> hints, PrefetchScope scope);

    Task<StaleSessions> FindStaleSessions(
        SessionOwner owner,
        IReadOnlyCollection<string>? mediaPaths = null,
        IReadOnlyCollection<IAudiovisualSessionPlayer>? keep = null);

    RetiredSessions RetireStaleSessions(StaleSessions stale);

    Task<int> EvictUnusedSessions();

    Task<int> UnloadMedia(string path);
}
