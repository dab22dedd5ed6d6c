using OblaRo.Spatial;

namespace OblaRo.Media.Timelines;

/// <summary>
/// A picture on the timeline: its source, shown over <see cref="Lifetime"/> in the pixel
/// rectangle <see cref="Bounds"/>, fitted by <see cref="Layout"/>. Elements draw in list order,
/// later ones over earlier ones.
/// </summary>
public sealed record VisualElement
{
    public required MediaSource Source { get; init; }

    /// <summary>When the element is shown, in output time.</summary>
    public required TimeRange Lifetime { get; init; }

    /// <summary>The rectangle, in canvas pixels, the element rests in.</summary>
    public required Property<Extent> Bounds { get; init; }

    public Property<float> Opacity { get; init; } = 1f;

    public LayoutMode Layout { get; init; } = LayoutMode.Stretch;

    /// <summary>Clockwise rotation of the picture, in degrees.</summary>
    public float RotationDegrees { get; init; }

    /// <summary>The part of the source shown, normalized 0 to 1; null shows all of it.</summary>
    public Extent? SourceViewport { get; init; }

    /// <summary>A canvas-sized image whose alpha masks the element.</summary>
    public string? MaskPath { get; init; }

    public TimelineBlendMode BlendMode { get; init; } = TimelineBlendMode.Normal;

    /// <summary>
    /// A backdrop effect: the element's source is the region mask the effect applies inside.
    /// </summary>
    public BackdropEffect? Backdrop { get; init; }
}
