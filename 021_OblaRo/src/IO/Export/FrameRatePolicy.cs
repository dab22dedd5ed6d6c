namespace OblaRo.IO.Export;

/// <summary>
/// Which frame rate a video export runs at.
/// </summary>
public enum FrameRatePolicy
{
    /// <summary>The encoding profile's own rate.</summary>
    Default,

    /// <summary>
    /// The rate every scene's video shares, where they share one; the profile's otherwise.
    /// </summary>
    SourceMaterial,
}
