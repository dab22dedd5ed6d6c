using System.Collections.Immutable;
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A drag of a visual, or of its handle, in progress. The drag is accumulated in surface units
/// and turned into the visual's local space only when the edit is computed.
/// </summary>
internal sealed class DragState
{
    public required Id<Visual> VisualId { get; init; }

    /// <summary>The geometry when the drag began; every sample is an edit of it.</summary>
    public required Geometry OriginalGeometry { get; init; }

    public required Matrix SurfaceToLocal { get; init; }

    public Vector AccumulatedSurfaceDelta { get; set; }

    /// <summary>Set when the dragged visual moves or resizes the whole selection with it.</summary>
    public GroupDrag? Group { get; init; }

    public PopupShapeEdit? PopupShapeEdit { get; init; }

    /// <summary>The anchored layout of a pane whose layout is being edited.</summary>
    public Layout.Anchored? PaneAnchor { get; init; }

    public ImmutableArray<DependentChild> DependentChildren { get; init; } = ImmutableArray<DependentChild>.Empty;

    /// <summary>Whether the clipping mask equals the geometry and follows its edit.</summary>
    public bool MaskTracksGeometry { get; init; }

    public SnapEdit? SnapEdit { get; init; }
}
