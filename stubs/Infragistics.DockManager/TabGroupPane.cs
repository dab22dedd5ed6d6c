// Stand-in for Infragistics' WPF dock manager (not served here): a tab control whose items are
// content panes. Each tab shows its pane's header; its context menu is the pane's options menu;
// double-clicking a tab floats or docks the pane, and dragging a docked tab out of the strip floats it.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Infragistics.Windows.DockManager;

public class TabGroupPane : TabControl
{
	private Point? _dragStart;

	protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
	{
		base.PrepareContainerForItemOverride(element, item);
		if (element is not TabItem tab)
			return;

		if (item is not ContentPane pane)
		{
			// Placeholders and other items take no tab.
			tab.Visibility = Visibility.Collapsed;
			return;
		}

		tab.SetBinding(HeaderedContentControl.HeaderProperty, new Binding(nameof(ContentPane.Header)) { Source = pane });
		tab.SetBinding(VisibilityProperty, new Binding(nameof(Visibility)) { Source = pane });
		tab.ContextMenu = new ContextMenu();
		tab.ContextMenuOpening += OnTabContextMenuOpening;
		tab.PreviewMouseLeftButtonDown += OnTabMouseDown;
		tab.PreviewMouseMove += OnTabMouseMove;
		tab.PreviewMouseLeftButtonUp += OnTabMouseUp;
	}

	protected override void ClearContainerForItemOverride(DependencyObject element, object item)
	{
		if (element is TabItem tab)
		{
			BindingOperations.ClearAllBindings(tab);
			tab.ContextMenuOpening -= OnTabContextMenuOpening;
			tab.PreviewMouseLeftButtonDown -= OnTabMouseDown;
			tab.PreviewMouseMove -= OnTabMouseMove;
			tab.PreviewMouseLeftButtonUp -= OnTabMouseUp;
		}

		base.ClearContainerForItemOverride(element, item);
	}

	protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
	{
		base.OnItemsChanged(e);
		EnsureShownSelection();
		XamDockManager.NotifyStructureChanged(this);
	}

	protected override void OnSelectionChanged(SelectionChangedEventArgs e)
	{
		base.OnSelectionChanged(e);
		EnsureShownSelection();
	}

	/// <summary>Keeps a shown pane selected: never a placeholder or a hidden pane while a shown one is there.</summary>
	internal void EnsureShownSelection()
	{
		if (SelectedItem is ContentPane { Visibility: not Visibility.Collapsed })
			return;

		var shown = Items.OfType<ContentPane>().FirstOrDefault(p => p.Visibility != Visibility.Collapsed);
		if (shown is not null && !ReferenceEquals(shown, SelectedItem))
			SelectedItem = shown;
	}

	private static ContentPane? PaneOf(object sender) =>
		sender is TabItem tab && ItemsControlFromItemContainer(tab) is TabGroupPane group
			? group.ItemContainerGenerator.ItemFromContainer(tab) as ContentPane
			: null;

	private static void OnTabContextMenuOpening(object sender, ContextMenuEventArgs e)
	{
		if (sender is not TabItem { ContextMenu: { } menu } || PaneOf(sender) is not { } pane)
			return;

		menu.Items.Clear();
		var floating = pane.PaneLocation is PaneLocation.Floating or PaneLocation.FloatingOnly;
		menu.Items.Add(new MenuItem { Header = floating ? "Dock" : "Float", Command = ContentPaneCommands.ToggleDockedState, CommandTarget = pane });
		menu.Items.Add(new MenuItem { Header = "Close", Command = ContentPaneCommands.Close, CommandTarget = pane });
		pane.RaiseEvent(new Events.PaneOptionsMenuOpeningEventArgs(menu.Items) { RoutedEvent = ContentPane.OptionsMenuOpeningEvent });

		if (menu.Items.Count == 0)
			e.Handled = true;
	}

	private void OnTabMouseDown(object sender, MouseButtonEventArgs e)
	{
		if (PaneOf(sender) is not { } pane)
			return;

		if (e.ClickCount == 2)
		{
			_dragStart = null;
			pane.ExecuteCommand(ContentPaneCommands.ToggleDockedState);
			e.Handled = true;
			return;
		}

		_dragStart = e.GetPosition(this);
	}

	private void OnTabMouseMove(object sender, MouseEventArgs e)
	{
		if (_dragStart is not { } start || e.LeftButton != MouseButtonState.Pressed || PaneOf(sender) is not { } pane)
			return;

		// A drag across the strip only changes tabs; a drag well out of it takes the pane out.
		var offset = e.GetPosition(this) - start;
		if (Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance * 8)
			return;

		_dragStart = null;
		XamDockManager.GetDockManager(this)?.DragPaneOut(pane);
	}

	private void OnTabMouseUp(object sender, MouseButtonEventArgs e) => _dragStart = null;
}
