using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Graphics.Media.Prefetch;

/// <summary>
/// Cache identity for a prefetched descriptor instance. Static descriptors use the descriptor alone.
/// Dynamic descriptors also carry the scope owner and the request instance.
/// </summary>
public sealed record PrefetchEntryKey( MediaDescriptor Descriptor, SessionOwner? Owner, string? Instance )
{
    /// <summary>Derives the cache key implied by a scope/request pair.</summary>
    public static PrefetchEntryKey For( PrefetchRequest request, PrefetchScope scope ) =>
        SessionRegistry.IsDynamic( request.Descriptor )
            ? new PrefetchEntryKey( request.Descriptor, scope.Owner, request.Instance )
            : new PrefetchEntryKey( request.Descriptor, null, null );
}

/// <summary>
/// Retention state and last-access metadata for one prefetched media resource.
/// </summary>
public sealed class PrefetchCacheEntry
{
    /// <summary>
    /// Keys compare by value over Descriptor, Owner and Instance. Static descriptors carry null
    /// Owner and Instance, so every scope shares one entry.
    /// </summary>
    public required PrefetchEntryKey Key { get; init; }
    public MediaDescriptor Descriptor => Key.Descriptor;
    public PrefetchEntryState State { get; set; }
    public SessionLease? Lease { get; set; }
    public PrefetchPriority Priority { get; set; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The lease's last access time, or the creation time when that is later or there is no lease.
    /// </summary>
    public DateTimeOffset LastAccessedAt
    {
        get
        {
            // With no lease, MinValue makes CreatedAt the result, so LastAccessedAt is never
            // earlier than creation.
            var observed = Lease?.LastAccess ?? DateTimeOffset.MinValue;
            return observed > CreatedAt ? observed : CreatedAt;
        }
    }

    /// <summary>
    /// Because this is a set, a scope retains a given entry at most once.
    /// </summary>
    public HashSet<PrefetchScope> RetainedByScopes { get; } = [];
}
