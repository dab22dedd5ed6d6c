namespace OblaRo.Media;

/// <summary>
/// Render-time post-processing passes to activate while the camera is in motion.
/// </summary>
public readonly record struct ModelMovingPasses
{
    /// <summary>
    /// Enables screen-space reflections while camera motion is active.
    /// </summary>
    public bool Reflections { get; init; }

    /// <summary>
    /// Enables screen-space ambient occlusion while camera motion is active.
    /// </summary>
    public bool AmbientOcclusion { get; init; }

    /// <summary>
    /// Enables contact shadows while camera motion is active.
    /// </summary>
    public bool Shadows { get; init; }

    /// <summary>
    /// Enables the synthetic ground while camera motion is active.
    /// </summary>
    public bool Ground { get; init; }

    /// <summary>
    /// Enables bloom while camera motion is active.
    /// </summary>
    public bool Bloom { get; init; }

    /// <summary>
    /// Enables full-resolution materials while camera motion is active.
    /// </summary>
    public bool FullResolution { get; init; }

    /// <summary>
    /// Creates an explicit pass set.
    /// </summary>
    public ModelMovingPasses(bool Reflections, bool AmbientOcclusion, bool Shadows, bool Ground, bool Bloom, bool FullResolution)
    {
        // Parameters share the property names, so `this.` is required on the left. Without it each
        // line assigns the parameter to itself, and the property keeps its default of false.
        // Because bools default to false, `default(ModelMovingPasses)` and the parameterless
        // `new()` both equal `None`.
        this.Reflections = Reflections;
        this.AmbientOcclusion = AmbientOcclusion;
        this.Shadows = Shadows;
        this.Ground = Ground;
        this.Bloom = Bloom;
        this.FullResolution = FullResolution;
    }

    /// <summary>
    /// Splits the pass set into its individual flags.
    /// </summary>
    public void Deconstruct(out bool Reflections, out bool AmbientOcclusion, out bool Shadows, out bool Ground, out bool Bloom, out bool FullResolution)
    {
        // The out order matches the constructor's parameter order, so `var (r, ao, s, g, b, f) =
        // passes;` followed by `new(r, ao, s, g, b, f)` gives a value equal to `passes`. Any
        // reordering must change both members together.
        Reflections = this.Reflections;
        AmbientOcclusion = this.AmbientOcclusion;
        Shadows = this.Shadows;
        Ground = this.Ground;
        Bloom = this.Bloom;
        FullResolution = this.FullResolution;
    }

    /// <summary>
    /// All available motion passes enabled.
    /// </summary>
    public static ModelMovingPasses All { get; } = new(true, true, true, true, true, true);

    /// <summary>
    /// All motion passes disabled.
    /// </summary>
    public static ModelMovingPasses None { get; } = new(false, false, false, false, false, false);
}
