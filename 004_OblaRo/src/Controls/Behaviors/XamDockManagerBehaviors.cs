/*
 * Adds three behaviors to an Infragistics XamDockManager. It publishes a read-only HasOpenPanes
 * value on the dock manager. It blocks pane drags and a set of layout commands while the view
 * model's LockPanes setting is on. When AutoCreateTabs is set, it wraps a dragged or floated pane
 * in a new tab group inside its split pane. Loaded, LayoutUpdated and pane Closed events all feed
 * one queued background check that recounts visible panes. A drag start records the dragged pane
 * and its tool window, ToolWindowLoaded hides that window when a new window appears for the same
 * pane, and the drag end clears both.
 */
using Infragistics.Windows.DockManager;
using Infragistics.Windows.DockManager.Events;
using Infragistics.Windows.Controls.Events;

using Microsoft.Xaml.Behaviors;

using OblaRo.Extensions;
using OblaRo.ViewModels;

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace OblaRo.Controls.Behaviors;

/// <summary>
/// Provides optional behaviors for a <see cref="XamDockManager"/>. Requires Infragistics.
/// </summary>
public class XamDockManagerBehaviors : Behavior<XamDockManager>
{
    /// <summary>
    /// Read by ToolWindowLoaded and PaneDragEnded; it is false by default, so no tab groups are
    /// created unless it is turned on.
    /// </summary>
    public static readonly DependencyProperty AutoCreateTabsProperty =
        DependencyProperty.RegisterAttached(
            nameof(AutoCreateTabs),
            typeof(bool),
            typeof(XamDockManagerBehaviors),
            new UIPropertyMetadata(false)
        );

    /// <summary>
    /// Only this class holds the key, so outside code can read HasOpenPanes but cannot set it; the
    /// default of true holds until the first check runs.
    /// </summary>
    private static readonly DependencyPropertyKey HasOpenPanesPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "HasOpenPanes",
            typeof(bool),
            typeof(XamDockManagerBehaviors),
            new PropertyMetadata(true)
        );

    public static readonly DependencyProperty HasOpenPanesProperty =
        HasOpenPanesPropertyKey.DependencyProperty;

    /// <summary>
    /// ExecutingCommand cancels these commands while panes are locked; every other command still
    /// runs.
    /// </summary>
    private static readonly RoutedCommand[] LockableCommands = new[]
    {
        ContentPaneCommands.ChangeToDockable,
        ContentPaneCommands.ChangeToDocument,
        ContentPaneCommands.ChangeToFloatingOnly,
        ContentPaneCommands.Close,
        ContentPaneCommands.CloseAllButThis,
        ContentPaneCommands.FlyIn,
        ContentPaneCommands.Flyout,
        ContentPaneCommands.MoveToNewHorizontalGroup,
        ContentPaneCommands.MoveToNewVerticalGroup,
        ContentPaneCommands.MoveToNextGroup,
        ContentPaneCommands.MoveToPreviousGroup,
        ContentPaneCommands.ToggleDockedState,
        ContentPaneCommands.TogglePinnedState
    };

    /// <summary>
    /// Set at drag start and cleared at drag end; together these link a drag to the tool window
    /// that gets hidden.
    /// </summary>
    private ContentPane _dragPane;
    private PaneToolWindow _dragWindow;
    /// <summary>
    /// True while a check is queued, so repeated LayoutUpdated events, which can fire many times,
    /// add only one dispatcher item.
    /// </summary>
    private bool _openPanesCheckQueued;

    public bool AutoCreateTabs
    {
        get => (bool)GetValue(AutoCreateTabsProperty);
        set => SetValue(AutoCreateTabsProperty, value);
    }

    public static void SetAutoCreateTabs(UIElement element, bool value)
    {
        element.SetValue(AutoCreateTabsProperty, value);
    }

    public static bool GetAutoCreateTabs(UIElement element)
    {
        return (bool)element.GetValue(AutoCreateTabsProperty);
    }

    public static bool GetHasOpenPanes(DependencyObject element)
    {
        return (bool)element.GetValue(HasOpenPanesProperty);
    }


    protected override void OnAttached()
    {
        base.OnAttached();

        this.AssociatedObject.PaneDragEnded += this.AssociatedObject_PaneDragEnded;
        this.AssociatedObject.ToolWindowLoaded += this.AssociatedObject_ToolWindowLoaded;
        this.AssociatedObject.ExecutingCommand += this.AssociatedObject_ExecutingCommand;
        this.AssociatedObject.PaneDragStarting += this.AssociatedObject_PaneDragStarting;
        this.AssociatedObject.LayoutUpdated += this.AssociatedObject_LayoutUpdated;
        this.AssociatedObject.Loaded += this.AssociatedObject_Loaded;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();

        this.AssociatedObject.ToolWindowLoaded -= this.AssociatedObject_ToolWindowLoaded;
        this.AssociatedObject.PaneDragEnded -= this.AssociatedObject_PaneDragEnded;
        this.AssociatedObject.ExecutingCommand -= this.AssociatedObject_ExecutingCommand;
        this.AssociatedObject.PaneDragStarting -= this.AssociatedObject_PaneDragStarting;
        this.AssociatedObject.LayoutUpdated -= this.AssociatedObject_LayoutUpdated;
        this.AssociatedObject.Loaded -= this.AssociatedObject_Loaded;
        // Removes the Closed handler that UpdateHasOpenPanes attached to each pane.
        foreach (var pane in this.AssociatedObject.GetPanes(PaneNavigationOrder.VisibleOrder))
        {
            pane.Closed -= this.Pane_Closed;
        }
    }

    private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
    {
        this.ScheduleOpenPanesCheck();
    }

    private void AssociatedObject_LayoutUpdated(object sender, System.EventArgs e)
    {
        this.ScheduleOpenPanesCheck();
    }

    private void Pane_Closed(object sender, PaneClosedEventArgs e)
    {
        this.ScheduleOpenPanesCheck();
    }

    private void ScheduleOpenPanesCheck()
    {
        // Also skips when the behavior has been detached from its dock manager.
        if (_openPanesCheckQueued || this.AssociatedObject is null)
        {
            return;
        }

        _openPanesCheckQueued = true;
        // Background priority runs the check after pending layout and input work, so many triggers
        // in one pass collapse into a single recount.
        this.AssociatedObject.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // Cleared before the update, so layout changes caused by the update can queue a fresh
            // check.
            _openPanesCheckQueued = false;
            this.UpdateHasOpenPanes();
        });
    }

    private void UpdateHasOpenPanes()
    {
        var dockManager = this.AssociatedObject;
        if (dockManager is null)
        {
            return;
        }

        var hasOpenPanes = false;
        foreach (var pane in dockManager.GetPanes(PaneNavigationOrder.VisibleOrder))
        {
            // Re-subscribe in case panes are recreated before the next close.
            pane.Closed -= this.Pane_Closed;
            // Removing the handler first keeps it from being attached twice to a pane already seen
            // in an earlier check.
            pane.Closed += this.Pane_Closed;
            // One visible pane is enough; three panes with only one Visible still give true.
            hasOpenPanes |= pane.Visibility == Visibility.Visible;
        }

        // Written through the private key because the public property is read-only.
        dockManager.SetValue(HasOpenPanesPropertyKey, hasOpenPanes);
    }

    private void AssociatedObject_PaneDragStarting(object sender, PaneDragStartingEventArgs e)
    {
        if (this.AssociatedObject.DataContext is IDockViewModel dockViewModel
            && dockViewModel.AppSettings.UserInterface.LockPanes)
        {
            // The pane and window below are recorded even when the drag is cancelled here.
            e.Cancel = true;
        }

        // Only the first dragged pane is tracked; when there is none, _dragWindow is null as well.
        _dragPane = e.Panes.FirstOrDefault();
        _dragWindow = _dragPane?.FindVisualAncestor<PaneToolWindow>();
    }

    private void AssociatedObject_ExecutingCommand(object sender, ExecutingCommandEventArgs e)
    {
        // Without a dock view model, or with LockPanes off, every command goes through.
        if (this.AssociatedObject.DataContext is not IDockViewModel dockViewModel
            || !dockViewModel.AppSettings.UserInterface.LockPanes)
        {
            return;
        }

        if (LockableCommands.Contains(e.Command))
        {
            e.Cancel = true;
        }
    }

    private void AssociatedObject_ToolWindowLoaded(object sender, PaneToolWindowEventArgs e)
    {
        // When the new window holds the pane being dragged, the window that pane was in when the
        // drag started is hidden.
        if (_dragPane == e.Window.Pane.Panes.FirstOrDefault() && _dragWindow != null)
        {
            _dragWindow.Visibility = Visibility.Hidden;
        }

        if (!this.AutoCreateTabs)
        {
            return;
        }

        // A window with no ContentPane in its visual tree gets no tab group.
        if (!e.Window.TryFindVisualChild<ContentPane>(out var pane))
        {
            return;
        }

        this.EnsureTabs(pane);
    }

    private void AssociatedObject_PaneDragEnded(object sender, PaneDragEndedEventArgs e)
    {
        _dragPane = null;
        _dragWindow = null;

        if (!this.AutoCreateTabs)
        {
            return;
        }

        // This may be null when no panes are reported, and EnsureTabs then returns at once.
        var pane = e.Panes.FirstOrDefault();
        this.EnsureTabs(pane);
    }

    private void EnsureTabs(ContentPane pane)
    {
        // Only a pane whose direct parent is a SplitPane gets wrapped.
        var splitPane = pane?.Parent as SplitPane;
        if (splitPane is null)
        {
            return;
        }

        var window = splitPane.FindVisualAncestor<PaneToolWindow>();
        if (window is not null)
        {
            // Falls back to Width while no actual size exists, then caps both sizes at the dock
            // manager's size; a 1200-wide window over a 900-wide dock manager becomes 900 wide.
            var size = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
            var height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
            size = System.Math.Min(this.AssociatedObject.ActualWidth, size);
            height = System.Math.Min(this.AssociatedObject.ActualHeight, height);
            window.Width = size;
            window.Height = height;
            window.MinHeight = 100;
            window.MinWidth = 100;
        }

        // Ensure that only one tab group is being created for the pane. (This function
        // can get call twice)
        if (splitPane.Panes.Count == 1 &&
           splitPane.Panes.Single() is TabGroupPane)
        {

            return;
        }

        var group = new TabGroupPane();
        // Guid format N gives 32 hex digits without hyphens, so each group gets a distinct name.
        group.Name = $"TGP_{System.Guid.NewGuid():N}";
        // The group takes the pane's old position so the order is kept, and the pane leaves the
        // split pane before joining the group because an element can have only one logical parent.
        var index = splitPane.Panes.IndexOf(pane);
        splitPane.Panes.Remove(pane);
        splitPane.Panes.Insert(index, group);
        group.Items.Add(pane);
    }
}
