namespace OblaRo.Graphics.Interaction;

using OblaRo.Spatial;

/// <summary>
/// Describes the visual treatment applied around a presenter pointer or laser.
/// </summary>
public abstract record PointerEffect(bool IsPointerVisible)
{
    /// <summary>
    /// Gets a value indicating whether the effect requires frame updates.
    /// </summary>
    public virtual bool IsAnimated => false;

    /// <summary>
    /// Passthrough pointer treatment.
    /// </summary>
    public sealed record None : PointerEffect
    {
        /// <summary>
        /// Initializes a new instance of <see cref="None"/>.
        /// </summary>
        public None() : base(true)
        {
        }

        /// <summary>
        /// The shared passthrough treatment: the pointer is shown without any effect.
        /// </summary>
        public static PointerEffect Instance { get; } = new None();
    }

    /// <summary>
    /// Magnifying lens centered on the pointer.
    /// </summary>
    public sealed record Magnifier(
        Point Position,
        float LensRadius,
        float Zoom,
        float Refraction = 0,
        float FlatCenter = 0,
        float Fringe = 0,
        bool FoldsAtRim = false,
        float FringeSaturation = 1,
        float FringeBrightness = 1)
        : PointerEffect(false);

    /// <summary>
    /// Dimming spotlight around the pointer.
    /// </summary>
    public sealed record Spotlight(
        Extent Bounds,
        SpotlightShape Shape,
        float ShadowOpacity,
        bool IsPointerVisible)
        : PointerEffect(IsPointerVisible);

    /// <summary>
    /// Animated laser pointer treatment.
    /// </summary>
    public sealed record LaserPointer(
        Point Position,
        Color Color,
        float TrailPersistence = 1)
        : PointerEffect(false)
    {
        /// <summary>
        /// Gets a value indicating whether the effect requires frame updates.
        /// </summary>
        public override bool IsAnimated => true;
    }
}
