using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace OblaRo.Controls.Behaviors;

/// <summary>
/// Lets a key stand in for a double click on a control, so an action reached only by a
/// double click can also be done from the keyboard.
/// </summary>
public static class KeyboardActivation
{
    public static readonly DependencyProperty DoubleClickKeyProperty =
        DependencyProperty.RegisterAttached(
            "DoubleClickKey",
            typeof (Key),
            typeof (KeyboardActivation),
            new PropertyMetadata(Key.None, OnDoubleClickKeyChanged));

    public static Key GetDoubleClickKey(DependencyObject element)
    {
        return (Key) element.GetValue(DoubleClickKeyProperty);
    }

    public static void SetDoubleClickKey(DependencyObject element, Key value)
    {
        element.SetValue(DoubleClickKeyProperty, value);
    }

    private static void OnDoubleClickKeyChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is not Control control)
        {
            return;
        }

        // Removed first so that changing the key never adds a second handler.
        control.KeyDown -= OnKeyDown;

        // Key.None turns the behavior off: the handler stays detached.
        if (e.NewValue is Key key and not Key.None)
        {
            control.KeyDown += OnKeyDown;
        }
    }

    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled || sender is not Control control)
        {
            return;
        }

        // A key typed into a text field stays with the field.
        if (e.Key != GetDoubleClickKey(control) ||
            Keyboard.Modifiers != ModifierKeys.None ||
            e.OriginalSource is TextBoxBase)
        {
            return;
        }

        // Marked handled so the key does not also take its usual action, such as moving focus.
        e.Handled = RaiseDoubleClick(control);
    }

    /// <summary>
    /// Raised as a routed event rather than called directly, so whatever handles a mouse
    /// double click on the element handles this, with nothing about it special.
    /// </summary>
    internal static bool RaiseDoubleClick(Control control)
    {
        // Built as a left-button double click on the primary mouse, stamped with the current tick
        // count.
        var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        {
            RoutedEvent = Control.MouseDoubleClickEvent,
            Source = control,
        };

        control.RaiseEvent(args);

        return true;
    }
}
