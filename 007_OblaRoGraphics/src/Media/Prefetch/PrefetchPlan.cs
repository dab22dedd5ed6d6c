using System.Collections.Immutable;

namespace OblaRo.Graphics.Media.Prefetch;

/// <summary>
/// Immutable prepared-media plan for one prefetch owner. Plans describe what
/// should be warm; the cache decides which retained output to use/release.
/// </summary>
public sealed record PrefetchPlan(
    PrefetchScope Scope,
    ImmutableArray<PrefetchRequest> Requests)
{
    /// <summary>
    /// Uses the Empty array, not default, so Requests can be enumerated and the plan keeps its
    /// owner scope.
    /// </summary>
    public static PrefetchPlan Empty(PrefetchScope scope) =>
        new(scope, ImmutableArray<PrefetchRequest>.Empty);
}
