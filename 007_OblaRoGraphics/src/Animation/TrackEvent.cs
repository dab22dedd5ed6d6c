using System.Collections.Immutable;
using OblaRo.Graphics.Composition;

namespace OblaRo.Graphics.Animation;

/// <summary>
/// A patch that applies once its track's clock reaches <see cref="Position"/>, eased in by an
/// optional transition, with clock actions that fire as it is crossed.
/// </summary>
public sealed record TrackEvent(TimeSpan Position, VisualPatch Patch, Transition? Transition = null)
{
    public ImmutableArray<ClockAction> ClockActions { get; init; } = ImmutableArray<ClockAction>.Empty;
}
