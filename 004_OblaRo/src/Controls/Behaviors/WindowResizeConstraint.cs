namespace OblaRo.Controls.Behaviors;

/// <summary>
/// The directions in which <see cref="WindowBehaviors"/> lets a window be resized.
/// </summary>
public enum WindowResizeConstraint
{
    None,
    VerticalOnly,
    HorizontalOnly,
}
