namespace OblaRo.Graphics;

/// <summary>
/// Whether a visual's stroke is drawn before its children or over them.
/// </summary>
public enum StrokeDrawOrderPolicy
{
    FillBehind,
    OverlayLast,
}
