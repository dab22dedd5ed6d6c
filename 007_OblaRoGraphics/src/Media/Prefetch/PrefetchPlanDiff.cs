using System.Collections.Immutable;

namespace OblaRo.Graphics.Media.Prefetch;

/// <summary>
/// Diff between two consecutive <see cref="PrefetchPlan"/> values. Added and
/// changed requests should be warmed; removed requests may have their retained
/// prepared output released when no other scope owns them.
/// </summary>
public sealed record PrefetchPlanDiff(
    ImmutableArray<PrefetchRequest> Added,
    ImmutableArray<PrefetchRequest> Removed,
    ImmutableArray<PrefetchRequest> Changed);
