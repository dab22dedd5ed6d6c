namespace OblaRo.Devices;

using OblaRo.Spatial;

/// <summary>
/// The state of the mouse at a position: its buttons, the button that changed, the click count and
/// the scroll.
/// </summary>
public class MouseAction
{
    public MouseAction(Point position, bool isLeftButtonDown = false, bool isMiddleButtonDown = false,
        bool isRightButtonDown = false, MouseButton changedButton = MouseButton.None, int clickCount = 0,
        Vector scrollDelta = default)
    {
        Position = position;
        IsLeftButtonDown = isLeftButtonDown;
        IsMiddleButtonDown = isMiddleButtonDown;
        IsRightButtonDown = isRightButtonDown;
        ChangedButton = changedButton;
        ClickCount = clickCount;
        ScrollDelta = scrollDelta;
    }

    public Point Position { get; }
    public bool IsLeftButtonDown { get; }
    public bool IsMiddleButtonDown { get; }
    public bool IsRightButtonDown { get; }
    public bool IsAnyButtonDown => IsLeftButtonDown || IsMiddleButtonDown || IsRightButtonDown;
    public MouseButton ChangedButton { get; }
    public int ClickCount { get; }
    public Vector ScrollDelta { get; }
}
