using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace OblaRo.Services
{
    /// <summary>
/// Decides whether a key pressed during keyboard navigation belongs to the focused
/// control rather than to OblaRo's own key bindings.
/// </summary>
internal static class FullKeyboardNavigationKeys
{
    /// <summary>
    /// True when the focused control handles <paramref name="key"/> itself: the
    /// navigation keys in lists, trees, grids, sliders, tabs, splitters, scroll bars and
    /// column headers; Space and Enter on buttons and items; and, in combo boxes, Escape.
    /// </summary>
    /// <param name="focusedElement">What holds keyboard focus when the key is pressed.</param>
    /// <param name="key">The key the user pressed.</param>
    /// <param name="modifiers">The modifier keys that were down with <paramref name="key"/>.</param>
    public static bool BelongToFocusedControl(object? focusedElement, Key key, ModifierKeys modifiers)
    {
        // With Ctrl, Alt or Windows down the key is a shortcut for OblaRo, whatever has focus; only
        // plain and Shift presses can belong to a control.
        if (focusedElement is null
            || modifiers is not (ModifierKeys.None or ModifierKeys.Shift))
        {
            return false;
        }

        var navigation = IsNavigationKey(key);
        // Space and Enter count only without Shift.
        var focusMoving = modifiers == ModifierKeys.None && key is Key.Space or Key.Enter;

        return focusedElement switch
        {
            // A combo box item takes its keys and Escape; a combo box takes Space,
            // Enter and Escape only while its drop-down is open.
            ComboBoxItem => navigation || focusMoving
                || key == Key.Escape && modifiers == ModifierKeys.None,
            ComboBox comboBox => navigation
                || comboBox.IsDropDownOpen && (focusMoving || key == Key.Escape),
            ListBoxItem or TreeViewItem or DataGridCell or DataGridRow => navigation || focusMoving,
            ListBox or TreeView or DataGrid => navigation,
            Slider or TabItem or GridSplitter or ScrollBar or DataGridColumnHeader => navigation,
            ButtonBase => focusMoving,
            _ => false
        };
    }

    /// <summary>
    /// Page Up, Page Down, End, Home and the arrow keys.
    /// </summary>
    private static bool IsNavigationKey(Key key) => key is >= Key.PageUp and <= Key.Down;
}
}
