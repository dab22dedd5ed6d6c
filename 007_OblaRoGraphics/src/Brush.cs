using System.Collections.Immutable;
using OblaRo.Spatial;

namespace OblaRo.Graphics;

/// <summary>
/// What fills a visual's geometry. Brushes are immutable and compare by value.
/// </summary>
public abstract record Brush
{
    /// <summary>Paints nothing.</summary>
    public sealed record Empty : Brush
    {
        public static Empty Instance { get; } = new();
    }

    /// <summary>
    /// One colour. Fills that share a group, colour, blend and opacity may be drawn as one.
    /// </summary>
    public sealed record SolidColor(Color Color, string? Group = null) : Brush;

    /// <summary>
    /// A gradient between two points given as fractions of the filled bounds; vertical by default.
    /// </summary>
    public sealed record LinearGradient(Point Begin, Point End, ImmutableArray<LinearGradient.Stop> Stops) : Brush
    {
        public LinearGradient(ImmutableArray<Stop> stops) : this(new Point(0f, 0f), new Point(0f, 1f), stops)
        {
        }

        public readonly record struct Stop(Color Color, float Offset);
    }

    /// <summary>
    /// The media content bound to the visual through its key, with its presentation settings.
    /// </summary>
    public sealed record Content : Brush
    {
        /// <summary>Rotation of the content within its box.</summary>
        public Angle Rotation { get; init; }

        /// <summary>Camera framing of model content; null keeps the default framing.</summary>
        public ModelCamera? Camera { get; init; }

        public ModelEnvironment Environment { get; init; }

        /// <summary>The environment map file when <see cref="Environment"/> is Custom.</summary>
        public string? CustomEnvironment { get; init; }

        /// <summary>Model nodes that are not drawn.</summary>
        public ModelNodeSet HiddenNodes { get; init; }

        public float BloomStrength { get; init; }

        /// <summary>Background behind model content; null draws none.</summary>
        public Color? Background { get; init; }
    }

    /// <summary>
    /// Shows another visual's content, cut to the region visual's geometry. Children whose key head
    /// is <see cref="ExcludedKeyHead"/> are left out.
    /// </summary>
    public sealed record Portal(Id<Visual> ContentId, Id<Visual> RegionId, string? ExcludedKeyHead = null) : Brush;

    /// <summary>
    /// An effect over what is already drawn behind the visual. Inverted backdrops apply outside
    /// the geometry; grouped ones are drawn as one region.
    /// </summary>
    public abstract record Backdrop(Color Tint, bool Invert, string? Group) : Brush;

    /// <summary>Blurs the backdrop by <see cref="BlurRadius"/>, tinted.</summary>
    public sealed record Blur : Backdrop
    {
        public Blur(float blurRadius, Color tint, bool invert = false, string? group = null) : base(tint, invert, group)
        {
            BlurRadius = blurRadius;
        }

        public float BlurRadius { get; init; }
    }

    /// <summary>Shows the backdrop as cells of <see cref="CellSize"/>, tinted.</summary>
    public sealed record Pixelate : Backdrop
    {
        public Pixelate(float cellSize, Color tint, bool invert = false, string? group = null) : base(tint, invert, group)
        {
            CellSize = cellSize;
        }

        public float CellSize { get; init; }
    }

    /// <summary>
    /// Scrolling transcript text, read from <c>TranscriptContentStore</c> by id and revision and
    /// scrolled by a clock.
    /// </summary>
    public sealed record Transcript : Brush
    {
        public required string ContentId { get; init; }
        public int Revision { get; init; }
        public Text.TextFormat Format { get; init; } = Text.TextFormat.Default;
        public SemanticKey Clock { get; init; } = Animation.ClockKeys.Cue;
        public TimeSpan ScrollOffset { get; init; }
        public TimeSpan ScrollDuration { get; init; }
        /// <summary>When set, the line offset shown, ignoring the clock.</summary>
        public float? ManualLineOffset { get; init; }
        public Color Background { get; init; } = Colors.Transparent;
        public Color Foreground { get; init; } = Colors.White;
        public Color DimmedForeground { get; init; } = Colors.White;
        public Color EmphasizedBackground { get; init; } = Colors.Transparent;
        public int EmphasizedLines { get; init; } = 1;
        public int VisibleLines { get; init; } = 5;
        /// <summary>The slot the current line sits in; null centres it.</summary>
        public float? AnchorSlot { get; init; }
        public float? SlotHeight { get; init; }
        public bool IncludePageLines { get; init; }
        public float PageLineGap { get; init; }
        public float MaxIndent { get; init; }
        public Thickness Padding { get; init; }
    }
}
