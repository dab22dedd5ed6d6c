/*
 * Turns a WPF mouse event into the program's own mouse action, adding Ctrl, Alt and Shift state
 * that the base type does not carry. Create reads the button states, click count, changed button
 * and wheel delta from the event, takes the position relative to a given element, optionally
 * transforms it, and samples the keyboard when it runs. The copying constructor keeps every other
 * value and swaps in a new position.
 */
namespace OblaRo.Devices;

using System.Windows.Input;
using OblaRo.Devices;
using OblaRo;
using OblaRo.Extensions;
using OblaRo.Spatial;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

public class WpfMouseAction : MouseAction
{
    /// <summary>
    /// Copies every button, click, scroll and modifier value from action and replaces only the
    /// position, for example after the point has been mapped into another coordinate space.
    /// </summary>
    public WpfMouseAction(Point position, WpfMouseAction action)
        : this(position, action.IsLeftButtonDown, action.IsMiddleButtonDown, action.IsRightButtonDown, action.ChangedButton, action.ClickCount, action.ScrollDelta, action.IsCtrlPressed, action.IsAltPressed, action.IsShiftPressed)
    {
    }
    public WpfMouseAction(Point position, bool isLeftButtonDown = false, bool isMiddleButtonDown = false,
        bool isRightButtonDown = false, MouseButton changedButton = MouseButton.None, int clickCount = 0, Vector scrollDelta = default,
        bool isCtrlPressed = false, bool isAltPressed = false, bool isShiftPressed = false)
        : base(position, isLeftButtonDown, isMiddleButtonDown, isRightButtonDown, changedButton, clickCount,
            scrollDelta)
    {
        // The modifier flags are stored here because the base constructor takes only position,
        // buttons, click count and scroll delta.
        IsCtrlPressed = isCtrlPressed;
        IsAltPressed = isAltPressed;
        IsShiftPressed = isShiftPressed;
    }

    public static WpfMouseAction Create(MouseEventArgs e, System.Windows.IInputElement el, ITransform? positionTransform = null)
    {
        var isLeftButtonDown = e.LeftButton == System.Windows.Input.MouseButtonState.Pressed;
        var isMiddleButtonDown = e.MiddleButton == System.Windows.Input.MouseButtonState.Pressed;
        var isRightButtonDown = e.RightButton == System.Windows.Input.MouseButtonState.Pressed;
        var clickCount = 0;
        var changedButton = MouseButton.None;
        Vector scrollDelta = Vector.Zero;
        // Only button events carry ClickCount and ChangedButton; move and wheel events keep 0 and
        // None.
        if (e is MouseButtonEventArgs me)
        {
            clickCount = me.ClickCount;
            // XButton1, XButton2 and any other unlisted button map to None, so only left, right
            // and middle are ever reported as the changed button.
            changedButton = me.ChangedButton switch
            {
                System.Windows.Input.MouseButton.XButton1 => MouseButton.None,
                System.Windows.Input.MouseButton.XButton2 => MouseButton.None,
                System.Windows.Input.MouseButton.Left => MouseButton.Left,
                System.Windows.Input.MouseButton.Right => MouseButton.Right,
                System.Windows.Input.MouseButton.Middle => MouseButton.Middle,
                _ => MouseButton.None
            };
        }
        if (e is System.Windows.Input.MouseWheelEventArgs mwe)
        {
            // The wheel delta goes into the Y component only; a delta of 120 gives (0, 120), and a
            // zero delta leaves Vector.Zero.
            if (mwe.Delta != 0)
            {
                scrollDelta = new Vector(0, mwe.Delta);
            }
        }
        var point = e.GetPosition(el).ToOblaRoPoint();
        if (positionTransform is not null)
        {
            point = point.Transform(positionTransform);
        }

        // Each flag is true if the combined Modifiers state has the key or if either the left or
        // the right physical key is down; the state is read when Create runs, not taken from the
        // event.
        var isCtrlPressed = Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control) ||
                            Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
        var isAltPressed = Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt) ||
                            Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);
        var isShiftPressed = Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift) ||
                            Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

        return new WpfMouseAction(point, isLeftButtonDown, isMiddleButtonDown, isRightButtonDown, changedButton,
            clickCount, scrollDelta, isCtrlPressed, isAltPressed, isShiftPressed);
    }
    /// <summary>
    /// Shared idle action at the origin with no buttons, no clicks, no scroll and no modifiers.
    /// </summary>
    public static WpfMouseAction None { get; } = new(Point.Origin, false, false, false, MouseButton.None);
    public bool IsCtrlPressed { get; }
    public bool IsAltPressed { get; }
    public bool IsShiftPressed { get; }
}
