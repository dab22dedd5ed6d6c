/*
 * Gives Infragistics dock panes a small menu with a Floating toggle and a Close item, and controls
 * how panes undock and redock. Before ToggleDockedState undocks a docked pane, the pane's tab
 * group, index and side, plus its size and screen position, are stored in private attached
 * properties. After the command runs, a dispatcher timer waits for the floating tool window to
 * exist, then sizes, positions and colours it. Redocking puts the pane back at its old index in
 * its remembered group, or into a new split pane on the remembered side, and removes any floating
 * split tree it leaves empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Infragistics.Windows.Controls.Events;
using Infragistics.Windows.DockManager;
using Infragistics.Windows.DockManager.Events;
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Themes.Wpf.Onyx.Components;

public partial class DockManager : ResourceDictionary
{
    /// <summary>
    /// Set just before a docked pane undocks and read by Redock. It is cleared whenever the pane is
    /// docked again.
    /// </summary>
    private static readonly DependencyProperty LastDockPlacementProperty = DependencyProperty.RegisterAttached(
        "LastDockPlacement", typeof(DockPlacement), typeof(DockManager));

    /// <summary>
    /// Lives only between the executing and executed handlers of one ToggleDockedState.
    /// </summary>
    private static readonly DependencyProperty PendingFloatAnchorProperty = DependencyProperty.RegisterAttached(
        "PendingFloatAnchor", typeof(FloatAnchor), typeof(DockManager));

    /// <summary>
    /// The button's Tag must hold the ContentPane. A new menu is built on each click and opens
    /// below the button.
    /// </summary>
    private void PaneMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ContentPane pane } button)
            return;

        var menu = new ContextMenu
        {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        PopulatePaneMenu(pane, menu.Items);
        menu.Closed += PaneMenu_Closed;
        menu.IsOpen = true;
    }

    private static void PaneMenu_Closed(object sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu menu)
        {
            // Unhooking the handler and clearing PlacementTarget stops the throwaway menu from
            // keeping references to the button and the handler.
            menu.Closed -= PaneMenu_Closed;
            menu.PlacementTarget = null;
        }
    }

    private void ContentPane_OptionsMenuOpening(object sender, PaneOptionsMenuOpeningEventArgs e)
    {
        // Unpinned panes keep the dock manager's default menu. All other panes have their default
        // items replaced with the same items the button menu shows.
        if (sender is not ContentPane pane || pane.PaneLocation == PaneLocation.Unpinned)
            return;

        e.Items.Clear();
        PopulatePaneMenu(pane, e.Items);
    }

    private static void PopulatePaneMenu(ContentPane pane, ItemCollection items)
    {
        // IsChecked reflects the pane's location when the menu is built. A click toggles the state
        // and does not read IsChecked.
        var floating = new MenuItem { Header = "Floating", IsCheckable = true, IsChecked = IsFloatingLocation(pane.PaneLocation) };
        floating.Click += (_, _) => ToggleFloating(pane);
        items.Add(floating);

        // The pane is both the target and the parameter of the dock manager's Close command.
        items.Add(new MenuItem
        {
            Header = "Close",
            Command = ContentPaneCommands.Close,
            CommandTarget = pane,
            CommandParameter = pane
        });
    }

    private static void ToggleFloating(ContentPane pane)
    {
        // Floating panes go through Redock so they return to their remembered slot. Docked panes
        // undock through the built-in toggle, which fires the capture handler below.
        if (IsFloatingLocation(pane.PaneLocation))
        {
            Redock(pane);
            return;
        }

        pane.ExecuteCommand(ContentPaneCommands.ToggleDockedState);
    }

    private void ContentPane_ExecutingCommand(object sender, ExecutingCommandEventArgs e)
    {
        // Only a toggle on a currently docked pane counts as an undock. Toggles from floating to
        // docked pass through untouched.
        if (sender is not ContentPane pane
            || e.Command != ContentPaneCommands.ToggleDockedState
            || !IsDockedLocation(pane.PaneLocation))
        {
            return;
        }

        // Remember the dock slot and where the pane was against the shell window before the undock commits.
        pane.SetValue(LastDockPlacementProperty, CapturePlacement(pane));
        pane.SetValue(PendingFloatAnchorProperty, CaptureFloatAnchor(pane));
    }

    private void ContentPane_ExecutedCommand(object sender, ExecutedCommandEventArgs e)
    {
        if (sender is not ContentPane pane || e.Command != ContentPaneCommands.ToggleDockedState)
            return;

        // The anchor is cleared in every case so a later toggle cannot reuse stale values.
        // Placement runs only if the pane really ended up floating.
        var anchor = pane.GetValue(PendingFloatAnchorProperty) as FloatAnchor;
        pane.ClearValue(PendingFloatAnchorProperty);
        if (anchor is not null && IsFloatingLocation(pane.PaneLocation))
        {
            PlaceFloatingWindowWhenReady(pane, anchor.Position, anchor.Width, anchor.Height);
        }
    }

    /// <summary>Captures the pane's size and its position on screen.</summary>
    private static FloatAnchor CaptureFloatAnchor(ContentPane pane)
    {
        var anchor = new FloatAnchor
        {
            Width = pane.ActualWidth,
            Height = pane.ActualHeight
        };

        // Position stays null when there is no shell window or no screen position, and then the
        // floating window is not moved. Example: a shell at (100, 50) with the pane at (20, 30)
        // inside it gives an anchor of (120, 80).
        if (System.Windows.Window.GetWindow(pane) is { } shell
            && WpfOblaRoContext.Instance?.GetWindowPosition(shell) is { } screen)
        {
            var local = pane.TransformToAncestor(shell).Transform(new Point(0, 0));
            anchor.Position = new Point(screen.X + local.X, screen.Y + local.Y);
        }

        return anchor;
    }

    private static void PlaceFloatingWindowWhenReady(
        ContentPane pane, Point? anchor, double width, double height)
    {
        // The floating window appears only after the command returns. A background-priority timer
        // therefore polls every 16 ms for up to two seconds, and stops early if the pane is no
        // longer floating.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(2);

        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };

        timer.Tick += (_, _) =>
        {
            if (!IsFloatingLocation(pane.PaneLocation))
            {
                timer.Stop();
                return;
            }

            // The window counts as ready once the pane sits in a PaneToolWindow hosted by a WPF
            // Window.
            if (pane.FindVisualAncestor<PaneToolWindow>() is { } toolWindow
                && System.Windows.Window.GetWindow(toolWindow) is { } window)
            {
                timer.Stop();

                // Only a solid background brush is copied to the host window.
                if (toolWindow.Background is SolidColorBrush background)
                    WpfOblaRoContext.Instance?.SetWindowBackground(window, background.Color);

                // Size before moving, so the window is the size it will have when the user sees it.
                if (width > 0 && height > 0)
                    WpfOblaRoContext.Instance?.SetWindowSize(window, new Size(width, height));

                if (anchor.HasValue)
                    WpfOblaRoContext.Instance?.SetWindowPosition(window, anchor.Value);

                WpfOblaRoContext.Instance?.GuardWindowRestorePosition(window);
            }
            else if (DateTime.UtcNow > deadline)
            {
                // Once the deadline passes, polling stops and the window is left as it is.
                timer.Stop();
            }
        };

        timer.Start();
    }

    private static DockPlacement CapturePlacement(ContentPane pane)
    {
        // Group stays null and Index stays zero when the pane's direct parent is not a tab group.
        var placement = new DockPlacement
        {
            Side = pane.PaneLocation
        };

        if (pane.Parent is TabGroupPane group)
        {
            placement.Group = group;
            placement.Index = group.Items.IndexOf(pane);
        }

        return placement;
    }

    private static void Redock(ContentPane pane)
    {
        // The pane is first made dockable if it is floating-only, then toggled. If the toggle
        // docks it, the remembered slot is simply dropped; otherwise the pane is moved into the
        // layout by hand.
        if (XamDockManager.GetDockManager(pane) is not { } dockManager)
            return;

        if (pane.PaneLocation == PaneLocation.FloatingOnly)
            pane.ExecuteCommand(ContentPaneCommands.ChangeToDockable);

        pane.ExecuteCommand(ContentPaneCommands.ToggleDockedState);

        if (IsDockedLocation(pane.PaneLocation))
        {
            pane.ClearValue(LastDockPlacementProperty);
            return;
        }

        var placement = pane.GetValue(LastDockPlacementProperty) as DockPlacement;
        // The floating root is found before removal, while the pane can still reach it through its
        // parents.
        var floatingRoot = GetFloatingRoot(pane, dockManager);

        // Only a pane whose direct parent is a tab group or split pane can be moved; otherwise the
        // pane stays where it is.
        if (!RemoveFromParent(pane))
            return;

        // The old group is reused only if it still belongs to this manager and is docked. The
        // index is clamped: an old index of 5 in a group that now holds 3 panes inserts at 3, the
        // end.
        if (placement?.Group is { } group
            && XamDockManager.GetDockManager(group) == dockManager
            && IsDockedLocation(XamDockManager.GetPaneLocation(group)))
        {
            group.Items.Insert(Math.Min(placement.Index, group.Items.Count), pane);
        }
        else
        {
            // Otherwise the pane gets a new tab group inside a new split pane on the remembered
            // side, which defaults to left. GUID-based names keep each new pane's name distinct.
            group = new TabGroupPane { Name = $"TGP_{Guid.NewGuid():N}" };
            group.Items.Add(pane);

            var splitPane = new SplitPane { Name = $"SP_{Guid.NewGuid():N}" };
            XamDockManager.SetInitialLocation(splitPane, ToInitialLocation(placement?.Side));
            splitPane.Panes.Add(group);
            dockManager.Panes.Add(splitPane);
        }

        // Once the pane is gone from the floating root, reclaim that tree rather than
        // let empty split chrome accumulate.
        if (floatingRoot is not null && !SubtreeHasPaneContent(floatingRoot))
            dockManager.Panes.Remove(floatingRoot);

        // The remembered slot is cleared and the pane is activated only after it is back in the
        // docked layout.
        pane.ClearValue(LastDockPlacementProperty);
        pane.Activate();
    }

    private static bool IsFloatingLocation(PaneLocation location) =>
        location is PaneLocation.Floating or PaneLocation.FloatingOnly;

    private static bool IsDockedLocation(PaneLocation location) => location is
        PaneLocation.DockedLeft or PaneLocation.DockedRight or PaneLocation.DockedBottom or PaneLocation.DockedTop;

    /// <summary>
    /// A null or non-docked side, for example when no placement was captured, maps to DockedLeft.
    /// </summary>
    private static InitialPaneLocation ToInitialLocation(PaneLocation? side) => side switch
    {
        PaneLocation.DockedRight => InitialPaneLocation.DockedRight,
        PaneLocation.DockedBottom => InitialPaneLocation.DockedBottom,
        PaneLocation.DockedTop => InitialPaneLocation.DockedTop,
        _ => InitialPaneLocation.DockedLeft
    };

    /// <summary>The floating <see cref="SplitPane"/> at the top of the pane's parent chain.</summary>
    private static SplitPane? GetFloatingRoot(ContentPane pane, XamDockManager dockManager)
    {
        // Walks up Parent links to the element directly under the dock manager, or to the top of
        // the chain if the manager is never reached.
        FrameworkElement node = pane;
        while (node.Parent is FrameworkElement parent and not XamDockManager)
            node = parent;

        // That top element is returned only if it is a floating SplitPane listed in this manager's
        // Panes.
        return node is SplitPane { } root
            && dockManager.Panes.Contains(root)
            && IsFloatingLocation(XamDockManager.GetPaneLocation(root))
                ? root
                : null;
    }

    private static bool RemoveFromParent(ContentPane pane)
    {
        // Any other parent, including null, returns false, and the caller then leaves the pane
        // alone.
        switch (pane.Parent)
        {
            case TabGroupPane group:
                group.Items.Remove(pane);
                return true;
            case SplitPane split:
                split.Panes.Remove(pane);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// True while the subtree still holds a content pane or a placeholder.
    /// </summary>
    private static bool SubtreeHasPaneContent(FrameworkElement element)
    {
        // Recurses through tab groups and split panes. Anything else counts as empty, so a tree
        // made only of empty groups and splits reports no content.
        return element switch
        {
            ContentPane => true,
            ContentPanePlaceholder => true,
            TabGroupPane group => group.Items.OfType<FrameworkElement>().Any(SubtreeHasPaneContent),
            SplitPane split => split.Panes.Any(SubtreeHasPaneContent),
            _ => false
        };
    }

    /// <summary>
    /// The dock slot captured just before an undock.
    /// </summary>
    private sealed class DockPlacement
    {
        public TabGroupPane? Group;
        public int Index;
        public PaneLocation Side;
    }

    /// <summary>
    /// The size and optional screen point captured just before an undock.
    /// </summary>
    private sealed class FloatAnchor
    {
        public Point? Position;
        public double Width;
        public double Height;
    }
}
