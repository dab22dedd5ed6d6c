namespace OblaRo.Media;

/// <summary>
/// The optional render passes of a 3D model scene. The in-motion passes apply to interactive frames only;
/// still frames always render at full resolution with anti-aliasing.
/// </summary>
public record struct ModelPassFlags(
    bool Shadows,
    bool Reflections,
    bool Bloom,
    bool FullResolutionInMotion,
    bool AntiAliasingInMotion)
{
    /// <summary>Every pass on.</summary>
    public static ModelPassFlags All => new(true, true, true, true, true);

    /// <summary>Every pass off.</summary>
    public static ModelPassFlags None => new(false, false, false, false, false);

    /// <summary>The lighting passes on; interactive frames rendered at reduced resolution without anti-aliasing.</summary>
    public static ModelPassFlags Default => new(true, true, true, false, false);

    /// <summary>
    /// Gets the passes that change how a still frame looks: the in-motion passes left out.
    /// </summary>
    public readonly ModelPassFlags RenderLooks => this with { FullResolutionInMotion = false, AntiAliasingInMotion = false };
}
