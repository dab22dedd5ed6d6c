namespace OblaRo.Media;

/// <summary>
/// The passes actually run for one frame, after user flags and overrides are combined.
/// </summary>
internal readonly record struct ModelRenderPasses(
    bool Reflections,
    ModelSsaoMode Ssao,
    ModelShadowMode Shadow,
    ModelGroundShadowMode Ground,
    bool Bloom = true,
    bool FullResolution = true,
    bool AntiAliasing = true);

/// <summary>
/// Each Forced flag records that an environment variable named the mode explicitly, so it applies
/// even when the user flags turn the pass off.
/// </summary>
internal sealed record ModelPassSwitches(
    bool Reflections, bool ReflectionsForced,
    ModelSsaoMode Ssao, bool SsaoForced,
    ModelShadowMode Shadow, bool ShadowForced,
    ModelGroundShadowMode Ground, bool GroundForced,
    bool InteractiveTier = true)
{
    /// <summary>
    /// The environment is passed as a function so tests can supply the variables without touching
    /// the process.
    /// </summary>
    public static ModelPassSwitches Resolve(bool software, Func<string, string?> environment)
    {
        string? ssr = environment("OBLARO_GL_SSR");
        string? ssao = environment("OBLARO_GL_SSAO");
        string? shadow = environment("OBLARO_GL_SHADOW");
        string? ground = environment("OBLARO_GL_GROUND");
        // With software true, reflections, SSAO and shadows default to unsupported. An explicit
        // override can still turn them on.
        return new ModelPassSwitches(
            ParseReflections(ssr, supported: !software), IsExplicitReflections(ssr),
            ModelAmbientOcclusion.ParseMode(ssao, !software),
            IsExplicitMode(ssao),
            ModelShadowMap.ParseMode(shadow, supported: !software), IsExplicitMode(shadow),
            ModelGroundShadow.ParseMode(ground), IsExplicitMode(ground),
            ParseInteractiveTier(environment("OBLARO_GL_INTERACTIVE")));
    }

    /// <summary>Whether the reduced motion tier is used: on unless the override is "0".</summary>
    public static bool ParseInteractiveTier(string? value) => value != "0";

    /// <summary>
    /// Interactive frames honour the in-motion flags. Still frames always run full resolution with
    /// anti-aliasing.
    /// </summary>
    public ModelRenderPasses For(bool interactive, ModelPassFlags flags, bool groundShadow = true)
    {
        // The caller's groundShadow false turns the ground shadow off, even when it is forced.
        var ground = groundShadow && (flags.Shadows || GroundForced) ? Ground : ModelGroundShadowMode.Off;
        return new(
            Reflections && (flags.Reflections || ReflectionsForced),
            flags.Shadows || SsaoForced ? Ssao : ModelSsaoMode.Off,
            flags.Shadows || ShadowForced ? Shadow : ModelShadowMode.Off,
            ground,
            flags.Bloom,
            !interactive || flags.FullResolutionInMotion,
            !interactive || flags.AntiAliasingInMotion);
    }

    /// <summary>Whether the reflection pass is wanted, detached from anything that needs a GL context. A value this does not recognise means "decide
    /// by capability", so a typing mistake falls back to the default rather than turning reflections off silently.</summary>
    public static bool ParseReflections(string? value, bool supported) => value switch
    {
        "0" => false,
        "1" => true,
        _ => supported,
    };

    /// <summary>Whether the variable names a behaviour explicitly rather than deferring to the default.</summary>
    private static bool IsExplicitReflections(string? value) => value is "0" or "1";

    /// <summary>
    /// This set must track the strings the ParseMode methods recognise. An unrecognised value
    /// counts as the default, not as forced.
    /// </summary>
    private static bool IsExplicitMode(string? value)
        => value?.Trim().ToLowerInvariant() is "off" or "false" or "debug" or "on" or "true" or "view" or "always" or "0" or "1";
}
