namespace OblaRo.Graphics;

/// <summary>
/// Horizontal splits stack panes top to bottom; vertical splits place them side by side.
/// </summary>
public enum SplitterOrientation
{
    Horizontal,
    Vertical,
}
