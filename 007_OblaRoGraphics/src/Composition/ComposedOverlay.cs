using System.Collections.Immutable;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// An additional visual to add to the composition, with optional parent.
/// </summary>
public sealed record AdditionalVisual(
    Visual Visual,
    Id<Visual>? ParentId = null);

/// <summary>
/// An overlay composed of patches to existing visuals and additional visuals to add.
/// </summary>
public sealed record ComposedOverlay(
    ImmutableArray<VisualPatch> Patches,
    ImmutableArray<AdditionalVisual> AdditionalVisuals)
{
    /// <summary>
    /// Shared instance with no patches and no additional visuals.
    /// </summary>
    public static ComposedOverlay Empty { get; } = new(
        ImmutableArray<VisualPatch>.Empty,
        ImmutableArray<AdditionalVisual>.Empty);

    /// <summary>
    /// Empty only when both arrays are empty; one patch or one added visual alone makes the overlay
    /// non-empty.
    /// </summary>
    public bool IsEmpty => Patches.IsEmpty && AdditionalVisuals.IsEmpty;
}
