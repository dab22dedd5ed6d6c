using System.Collections.Immutable;
using OblaRo.Graphics.Media.Prefetch;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// A host-to-stage message carrying prefetch hints.
/// </summary>
public sealed record StagePrefetchMessage(ImmutableArray<PrefetchHint> Hints) : HostMessage;
