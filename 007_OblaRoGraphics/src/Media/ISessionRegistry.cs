/*
 * Declares the shared session registry: callers lease sessions through AcquireLease, and stale
 * sessions are first found for an owner with FindStale, then retired by passing that result to
 * RetireStale.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Media;

/// <summary>
/// Process-wide retained media sessions, leased per use and evicted when idle or stale.
/// </summary>
public interface ISessionRegistry : IAsyncDisposable
{
    SessionLease AcquireLease(MediaDescriptor media, SizeI? resolution, SessionOwner? owner, string? instance);

    /// <summary>
    /// When this returns true the lease is not null; on false it may be null.
    /// </summary>
    bool TryAcquireBestRasterized(MediaDescriptor media, [NotNullWhen(true)] out SessionLease? lease);

    Task<int> Evict(string mediaPath);

    Task<int> EvictUnusedSessions();

    Task Clear();

    Task<int> RetireRecoveredFaults();

    Task<StaleSessions> FindStale(SessionOwner owner, IReadOnlyCollection<string>? mediaPaths = null, IReadOnlyCollection<IAudiovisualSessionPlayer>? keep = null);

    RetiredSessions RetireStale(StaleSessions stale);
}
