namespace OblaRo.Controls.Composition;

/// <summary>
/// The corner of a pane a layout vertex handle drags, sent as the handle's index.
/// </summary>
public enum PaneVertex
{
    TopLeft,
    TopRight,
    BottomRight,
    BottomLeft,
}
