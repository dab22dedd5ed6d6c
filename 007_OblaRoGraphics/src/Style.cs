namespace OblaRo.Graphics;

/// <summary>
/// How a visual's geometry is painted: fill, stroke, opacity, blending and effects.
/// </summary>
public sealed record Style
{
    public static Style Empty { get; } = new();

    public Style()
    {
    }

    public Style(Brush fill, Stroke stroke, float opacity, BlendMode blendMode, StyleOptions options)
    {
        Fill = fill;
        Stroke = stroke;
        Opacity = opacity;
        BlendMode = blendMode;
        Options = options;
    }

    public Brush Fill { get; init; } = Brush.Empty.Instance;

    public Stroke Stroke { get; init; } = Stroke.None;

    public float Opacity { get; init; } = 1f;

    public BlendMode BlendMode { get; init; }

    public StyleOptions Options { get; init; } = StyleOptions.Default;

    public Underlay? Underlay { get; init; }

    public Reveal? Reveal { get; init; }

    public LineDecorations LineDecorations { get; init; } = LineDecorations.None;

    /// <summary>Whether the fill paints anything.</summary>
    public bool HasFill => Fill is not Brush.Empty;

    /// <summary>Whether the stroke paints anything: a positive thickness with a brush.</summary>
    public bool HasStroke => Stroke is { Thickness: > 0f } && Stroke.Brush is not Brush.Empty;
}
