namespace OblaRo.Graphics.Composition;

/// <summary>
/// What a capture includes.
/// </summary>
public enum CaptureContent
{
    /// <summary>The composed scene, as shown.</summary>
    Composite,
    /// <summary>Everything the host draws.</summary>
    Full,
}
