using OblaRo.Spatial;

namespace OblaRo.Graphics;

/// <summary>
/// How a visual is placed in its parent. The layout manager solves each kind into transforms.
/// </summary>
public abstract record Layout
{
    /// <summary>The root: the render canvas itself.</summary>
    public sealed record Root : Layout
    {
        public static Root Instance { get; } = new();
    }

    /// <summary>Fills the parent.</summary>
    public sealed record Inherited : Layout
    {
        public static Inherited Instance { get; } = new();
    }

    /// <summary>
    /// The area an anchored layout's normalized bounds are measured against.
    /// </summary>
    public enum AnchorSpace
    {
        /// <summary>The parent's (or the referenced visual's) area as it is.</summary>
        Document,
        /// <summary>The largest square centred in the area.</summary>
        CenteredSquare,
        /// <summary>The largest area of the root's aspect centred in the area.</summary>
        RootAspect,
    }

    /// <summary>
    /// A box in normalized units of the parent's area, or of the area of the visual
    /// <see cref="RelativeTo"/> names once it is laid out. Root-height offsets are added in units
    /// of the output height, whatever the scale.
    /// </summary>
    public sealed record Anchored(
        Extent NormalizedBounds,
        Id<Visual>? RelativeTo = null,
        AnchorSpace Space = AnchorSpace.Document,
        RootHeightTerms RootHeightOffsets = default) : Layout
    {
        public static Anchored Full { get; } = new(new Extent(0f, 0f, 1f, 1f));

        public bool HasRootHeightOffsets => !RootHeightOffsets.IsZero;
    }

    /// <summary>
    /// Scales and aligns the part of the geometry in <see cref="FitRange"/> (normalized to the
    /// geometry bounds) into the parent.
    /// </summary>
    public sealed record Fit : Layout
    {
        public static Fit Full { get; } = new();

        public Viewport FitRange { get; init; } = Viewport.Full;

        public ScaleMode ScaleMode { get; init; } = ScaleMode.Proportional;

        public HorizontalAlign HorizontalAlign { get; init; } = HorizontalAlign.Fit;

        public VerticalAlign VerticalAlign { get; init; } = VerticalAlign.Fit;
    }

    /// <summary>Takes the layout of another visual, wherever that visual is.</summary>
    public sealed record Proxy(Id<Visual> SourceVisualId) : Layout;

    /// <summary>The parent's full width, over a vertical slice given in normalized units.</summary>
    public sealed record Stack(Range NormalizedRange) : Layout;

    /// <summary>
    /// Slot <see cref="Index"/> of <see cref="Count"/> equal slots along the orientation, with
    /// <see cref="GapSize"/> output pixels between neighbours.
    /// </summary>
    public sealed record UniformSplit(SplitterOrientation Orientation, int Index, int Count, float GapSize = 0f) : Layout;

    /// <summary>A scrolling strip over a normalized range; it fills its parent.</summary>
    public sealed record Scrolling(Range NormalizedRange) : Layout
    {
        public Scrolling() : this(new Range(0f, 1f))
        {
        }
    }
}
