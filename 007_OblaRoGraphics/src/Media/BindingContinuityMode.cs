namespace OblaRo.Graphics.Media;

/// <summary>
/// What a binding shows while newer content for it is on its way.
/// </summary>
public enum BindingContinuityMode
{
    /// <summary>Keep showing the content already present.</summary>
    ReuseIfPresent,
}
