using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// How the model is shaded relative to what is shown. Pure so the decision — and the memory it bounds — is testable without a GL
/// context.
/// </summary>
internal static class ModelRenderSize
{
    /// <summary>The supersample factor used where it fits.</summary>
    public const int Supersample = 2;

    /// <summary>The ceiling the hardware build allocates to for any one dimension: every intermediate and every cached pass.</summary>
    public const int MaxDimensionHardware = 4096;

    /// <summary>The software rasteriser's ceiling, one notch down as the shadow maps are on every build — the more valuable trim there,
    /// because software pixel shading is this renderer's slowest per-pixel work.</summary>
    public const int MaxDimensionSoftware = 3072;

    /// <summary>Every allocation is snapped up to this, so small size changes reuse the targets instead of reallocating them.</summary>
    public const int AllocationStep = 256;

    public static (SizeI Render, int Supersample) RenderSize(SizeI display, int maxDimension, int supersample = Supersample)
    {
        // A ceiling below one allocation step would clash with the minimum AllocationSize
        // enforces.
        if (maxDimension < AllocationStep) { throw new ArgumentOutOfRangeException(nameof(maxDimension)); }
        if (supersample is < 1 or > Supersample) { throw new ArgumentOutOfRangeException(nameof(supersample)); }
        // An empty display is treated as 1×1, so the size and the division below stay valid.
        int width = Math.Max(display.Width, 1), height = Math.Max(display.Height, 1);

        // The requested factor where it fits, stepped down where it does not rather than letting the card fail the frame.
        for (int factor = supersample; factor >= 1; factor--)
        {
            // Example: a 1920×1080 display at factor 2 gives 3840×2160, which is within 4096.
            if (width * factor <= maxDimension && height * factor <= maxDimension)
            {
                return (new SizeI(width * factor, height * factor), factor);
            }
        }
        // Even factor 1 overflows here, so the image is shrunk to fit while keeping its aspect.
        // Example: 5000×1000 becomes 4096×819.
        float fit = MathF.Min((float)maxDimension / width, (float)maxDimension / height);
        return (new SizeI(Math.Max(1, (int)(width * fit)), Math.Max(1, (int)(height * fit))), 1);
    }

    /// <summary>The half-resolution target the movement tier renders into, at a quarter of the pixels — paid while something moves and not
    /// once the model holds still.</summary>
    public static SizeI HalfSize(SizeI display) =>
        new(Math.Max(1, (Math.Max(display.Width, 1) + 1) / 2), Math.Max(1, (Math.Max(display.Height, 1) + 1) / 2));

    /// <summary>The render size while something moves: full or half resolution, supersampled only with anti-aliasing on.</summary>
    public static (SizeI Render, int Supersample) MovingRenderSize(
        SizeI display, int maxDimension, bool fullResolution, bool antiAliasing)
    {
        var frame = fullResolution
            ? new SizeI(Math.Max(display.Width, 1), Math.Max(display.Height, 1))
            : HalfSize(display);
        return RenderSize(frame, maxDimension, antiAliasing ? Supersample : 1);
    }

    public static int MaxDimensionFor(bool software) => software ? MaxDimensionSoftware : MaxDimensionHardware;

    /// <summary>A render size snapped up to whole <see cref="AllocationStep"/>s, clamped to the ceiling. Every pass in a frame goes through this one
    /// function, so they can never disagree.</summary>
    public static SizeI AllocationSize(SizeI render, int maxDimension)
    {
        // Example: 1000 snaps to 1024, and 0 snaps to 256. Values are capped at the ceiling, even
        // when it is not a multiple of 256.
        int Snap(int v) => Math.Clamp((Math.Max(v, 1) + AllocationStep - 1) / AllocationStep * AllocationStep,
            AllocationStep, maxDimension);
        return new SizeI(Snap(render.Width), Snap(render.Height));
    }
}
