/*
 * Makes a Button open its ContextMenu directly below itself when clicked. The click handler is
 * registered with handledEventsToo set, so it still runs when another handler has marked the click
 * handled. A flag stops the menu from being reopened and its Closed handler from being added twice
 * until the Closed event clears it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Xaml.Behaviors;

namespace OblaRo.Controls.Behaviors;

public class DropDownButtonBehavior : Behavior<Button>
{
    /// <summary>
    /// Set when the menu is opened and cleared in ContextMenu_Closed.
    /// </summary>
    private bool isContextMenuOpen;

    protected override void OnAttached()
    {
        base.OnAttached();

        this.AssociatedObject.AddHandler (ButtonBase.ClickEvent,
                                          new RoutedEventHandler (this.AssociatedObject_Click),
                                          true);
    }

    private void AssociatedObject_Click (object sender, RoutedEventArgs e)
    {
        Button? button = sender as Button;

        if (button?.ContextMenu != null &&
            !this.isContextMenuOpen)
        {
            // The handler is added on each opening and removed again on close, so only one handler
            // is attached at a time.
            button.ContextMenu.AddHandler (System.Windows.Controls.ContextMenu.ClosedEvent,
                                           new RoutedEventHandler (this.ContextMenu_Closed),
                                           true);
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;

            this.isContextMenuOpen = true;
        }
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();

        this.AssociatedObject.RemoveHandler (ButtonBase.ClickEvent,
                                             new RoutedEventHandler (this.AssociatedObject_Click));
    }

    private void ContextMenu_Closed (object sender, RoutedEventArgs e)
    {
        this.isContextMenuOpen = false;

        if (sender is System.Windows.Controls.ContextMenu menu)
        {
            menu.RemoveHandler (System.Windows.Controls.ContextMenu.ClosedEvent,
                                new RoutedEventHandler (this.ContextMenu_Closed));
        }
    }
}
