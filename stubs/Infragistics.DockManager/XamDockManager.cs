// Stand-in for Infragistics' WPF dock manager (not served here): the docking control. Its Panes are
// root split panes; a docked one sits on the side its InitialLocation names (the stand-in keeps
// that location current), a floating one is shown in its own tool window. Floating roots are not
// logical children of the dock manager: their parent chain runs through their tool window.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using Infragistics.Windows.Automation.Peers.DockManager;
using Infragistics.Windows.Controls.Events;
using Infragistics.Windows.DockManager.Events;

namespace Infragistics.Windows.DockManager;

[ContentProperty(nameof(Panes))]
public partial class XamDockManager : Control
{
	public static readonly DependencyProperty InitialLocationProperty = DependencyProperty.RegisterAttached(
		"InitialLocation", typeof(InitialPaneLocation), typeof(XamDockManager),
		new PropertyMetadata(InitialPaneLocation.DockedLeft, (d, _) => NotifyStructureChanged(d)));

	public static readonly RoutedEvent PaneDragStartingEvent = EventManager.RegisterRoutedEvent(
		nameof(PaneDragStarting), RoutingStrategy.Direct, typeof(EventHandler<PaneDragStartingEventArgs>), typeof(XamDockManager));

	public static readonly RoutedEvent PaneDragEndedEvent = EventManager.RegisterRoutedEvent(
		nameof(PaneDragEnded), RoutingStrategy.Direct, typeof(EventHandler<PaneDragEndedEventArgs>), typeof(XamDockManager));

	public static readonly RoutedEvent ToolWindowLoadedEvent = EventManager.RegisterRoutedEvent(
		nameof(ToolWindowLoaded), RoutingStrategy.Direct, typeof(EventHandler<PaneToolWindowEventArgs>), typeof(XamDockManager));

	public static readonly RoutedEvent InitializePaneContentEvent = EventManager.RegisterRoutedEvent(
		nameof(InitializePaneContent), RoutingStrategy.Direct, typeof(EventHandler<InitializePaneContentEventArgs>), typeof(XamDockManager));

	public static readonly RoutedEvent ExecutingCommandEvent = EventManager.RegisterRoutedEvent(
		nameof(ExecutingCommand), RoutingStrategy.Direct, typeof(EventHandler<ExecutingCommandEventArgs>), typeof(XamDockManager));

	public static readonly RoutedEvent ExecutedCommandEvent = EventManager.RegisterRoutedEvent(
		nameof(ExecutedCommand), RoutingStrategy.Direct, typeof(EventHandler<ExecutedCommandEventArgs>), typeof(XamDockManager));

	private readonly DockLayoutPanel _layout = new();
	private readonly List<SplitPane> _roots = [];
	private readonly List<SplitPane> _logicalRoots = [];
	private readonly Dictionary<SplitPane, DockedPaneSplitter> _splitters = [];
	private readonly Dictionary<SplitPane, Window> _floatingWindows = [];
	private bool _rebuilding;
	private bool _closingWindows;

	public XamDockManager()
	{
		var panes = new PaneCollection<SplitPane>();
		panes.CollectionChanged += OnPanesChanged;
		Panes = panes;
		AddVisualChild(_layout);
		Loaded += (_, _) => RebuildLayout();
		Unloaded += (_, _) => RebuildLayout();
	}

	/// <summary>The root split panes, docked and floating.</summary>
	public ObservableCollection<SplitPane> Panes { get; }

	public event EventHandler<PaneDragStartingEventArgs> PaneDragStarting
	{
		add => AddHandler(PaneDragStartingEvent, value);
		remove => RemoveHandler(PaneDragStartingEvent, value);
	}

	public event EventHandler<PaneDragEndedEventArgs> PaneDragEnded
	{
		add => AddHandler(PaneDragEndedEvent, value);
		remove => RemoveHandler(PaneDragEndedEvent, value);
	}

	public event EventHandler<PaneToolWindowEventArgs> ToolWindowLoaded
	{
		add => AddHandler(ToolWindowLoadedEvent, value);
		remove => RemoveHandler(ToolWindowLoadedEvent, value);
	}

	/// <summary>Raised by LoadLayout for each content pane it created.</summary>
	public event EventHandler<InitializePaneContentEventArgs> InitializePaneContent
	{
		add => AddHandler(InitializePaneContentEvent, value);
		remove => RemoveHandler(InitializePaneContentEvent, value);
	}

	/// <summary>Raised before any content pane of this dock manager runs a pane command.</summary>
	public event EventHandler<ExecutingCommandEventArgs> ExecutingCommand
	{
		add => AddHandler(ExecutingCommandEvent, value);
		remove => RemoveHandler(ExecutingCommandEvent, value);
	}

	public event EventHandler<ExecutedCommandEventArgs> ExecutedCommand
	{
		add => AddHandler(ExecutedCommandEvent, value);
		remove => RemoveHandler(ExecutedCommandEvent, value);
	}

	public static InitialPaneLocation GetInitialLocation(DependencyObject element) =>
		(InitialPaneLocation)element.GetValue(InitialLocationProperty);

	public static void SetInitialLocation(DependencyObject element, InitialPaneLocation value) =>
		element.SetValue(InitialLocationProperty, value);

	/// <summary>Where the element's root split pane is; Unknown outside a dock manager.</summary>
	public static PaneLocation GetPaneLocation(DependencyObject element)
	{
		if (GetRootPane(element) is not { } root)
			return PaneLocation.Unknown;

		return GetInitialLocation(root) switch
		{
			InitialPaneLocation.DockedLeft => PaneLocation.DockedLeft,
			InitialPaneLocation.DockedTop => PaneLocation.DockedTop,
			InitialPaneLocation.DockedRight => PaneLocation.DockedRight,
			InitialPaneLocation.DockedBottom => PaneLocation.DockedBottom,
			InitialPaneLocation.FloatingOnly => PaneLocation.FloatingOnly,
			_ => PaneLocation.Floating
		};
	}

	/// <summary>The dock manager that holds the element, or null.</summary>
	public static XamDockManager? GetDockManager(DependencyObject element)
	{
		for (var node = element; node is not null; node = ParentOf(node))
		{
			switch (node)
			{
				case XamDockManager dockManager:
					return dockManager;
				case SplitPane { OwnerDockManager: { } owner }:
					return owner;
				case PaneToolWindow toolWindow:
					return toolWindow.DockManager;
			}
		}

		return null;
	}

	/// <summary>Every content pane in the layout, docked and floating, shown or hidden.</summary>
	public IEnumerable<ContentPane> GetPanes(PaneNavigationOrder order)
	{
		var panes = Panes.SelectMany(EnumeratePanes).ToList();
		return order == PaneNavigationOrder.ActivationOrder
			? panes.OrderByDescending(p => p.LastActivation).ToList()
			: panes;
	}

	protected override AutomationPeer OnCreateAutomationPeer() => new XamDockManagerAutomationPeer(this);

	protected override IEnumerator LogicalChildren => _logicalRoots.GetEnumerator();

	protected override int VisualChildrenCount => 1;

	protected override Visual GetVisualChild(int index) =>
		index == 0 ? _layout : throw new ArgumentOutOfRangeException(nameof(index));

	protected override Size MeasureOverride(Size constraint)
	{
		_layout.Measure(constraint);
		return _layout.DesiredSize;
	}

	protected override Size ArrangeOverride(Size arrangeBounds)
	{
		_layout.Arrange(new Rect(arrangeBounds));
		return arrangeBounds;
	}

	/// <summary>The dock manager takes no template; it paints its background itself.</summary>
	protected override void OnRender(DrawingContext drawingContext)
	{
		if (Background is { } background)
			drawingContext.DrawRectangle(background, null, new Rect(RenderSize));
	}

	internal static bool IsDocked(PaneLocation location) =>
		location is PaneLocation.DockedLeft or PaneLocation.DockedTop or PaneLocation.DockedRight or PaneLocation.DockedBottom;

	private static bool IsFloating(InitialPaneLocation location) =>
		location is InitialPaneLocation.DockableFloating or InitialPaneLocation.FloatingOnly;

	/// <summary>True while the element holds a content pane that isn't collapsed.</summary>
	internal static bool HasContent(DependencyObject element) => element switch
	{
		ContentPane pane => pane.Visibility != Visibility.Collapsed,
		TabGroupPane group => group.Items.OfType<ContentPane>().Any(HasContent),
		SplitPane split => split.Panes.Any(HasContent),
		_ => false
	};

	/// <summary>The root split pane (one of a dock manager's Panes) that holds the element.</summary>
	internal static SplitPane? GetRootPane(DependencyObject element)
	{
		for (var node = element; node is not null; node = ParentOf(node))
		{
			if (node is SplitPane { OwnerDockManager: not null } root)
				return root;
			if (node is XamDockManager or PaneToolWindow)
				return null;
		}

		return null;
	}

	/// <summary>The logical parent, or the visual one where there is none.</summary>
	private static DependencyObject? ParentOf(DependencyObject node) =>
		LogicalTreeHelper.GetParent(node) ?? (node is Visual ? VisualTreeHelper.GetParent(node) : null);

	private static IEnumerable<ContentPane> EnumeratePanes(DependencyObject element) => element switch
	{
		ContentPane pane => [pane],
		TabGroupPane group => group.Items.OfType<DependencyObject>().SelectMany(EnumeratePanes),
		SplitPane split => split.Panes.SelectMany(EnumeratePanes),
		_ => []
	};

	/// <summary>Called when panes were added, removed, shown, hidden or moved below the element.</summary>
	internal static void NotifyStructureChanged(DependencyObject element)
	{
		for (var node = element; node is not null; node = ParentOf(node))
		{
			if (node is SplitPane split)
			{
				split.InvalidateArrangement();
				if (split.OwnerDockManager is { } owner)
				{
					owner.RebuildLayout();
					return;
				}
			}
			else if (node is XamDockManager or PaneToolWindow)
			{
				return;
			}
		}
	}

	private void OnPanesChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		foreach (var removed in _roots.Except(Panes).ToList())
		{
			_roots.Remove(removed);
			removed.OwnerDockManager = null;
		}

		foreach (var added in Panes.Except(_roots).ToList())
		{
			_roots.Add(added);
			added.OwnerDockManager = this;
		}

		RebuildLayout();
	}

	/// <summary>Puts every root split pane where its location says: on a side, or in a floating window.</summary>
	internal void RebuildLayout()
	{
		if (_rebuilding)
			return;

		_rebuilding = true;
		try
		{
			var docked = Panes.Where(p => !IsFloating(GetInitialLocation(p))).ToList();
			var floating = Panes.Where(p => IsFloating(GetInitialLocation(p)) && HasContent(p)).ToList();

			// Floating windows go first, so a root that docks again is free to join the layout.
			foreach (var root in _floatingWindows.Keys.Where(r => !floating.Contains(r) || !IsLoaded).ToList())
				CloseFloatingWindow(root);

			foreach (var root in _logicalRoots.Where(r => !docked.Contains(r)).ToList())
			{
				_logicalRoots.Remove(root);
				RemoveLogicalChild(root);
			}

			foreach (var root in docked.Where(r => !_logicalRoots.Contains(r)))
			{
				_logicalRoots.Add(root);
				AddLogicalChild(root);
			}

			foreach (var stale in _splitters.Keys.Where(r => !docked.Contains(r)).ToList())
				_splitters.Remove(stale);

			var order = new List<(UIElement, System.Windows.Controls.Dock)>();
			foreach (var root in docked)
			{
				var side = GetInitialLocation(root) switch
				{
					InitialPaneLocation.DockedTop => System.Windows.Controls.Dock.Top,
					InitialPaneLocation.DockedRight => System.Windows.Controls.Dock.Right,
					InitialPaneLocation.DockedBottom => System.Windows.Controls.Dock.Bottom,
					_ => System.Windows.Controls.Dock.Left
				};

				if (!_splitters.TryGetValue(root, out var splitter))
					_splitters[root] = splitter = new DockedPaneSplitter(root);

				splitter.Side = side;
				splitter.SetBarOrientation(side is System.Windows.Controls.Dock.Left or System.Windows.Controls.Dock.Right ? Orientation.Vertical : Orientation.Horizontal);
				order.Add((root, side));
				order.Add((splitter, side));
			}

			_layout.SetLayout(order);

			if (IsLoaded)
			{
				foreach (var root in floating)
					ShowFloatingWindow(root);
			}

			foreach (var window in _floatingWindows)
				window.Value.Title = TitleOf(window.Key);
		}
		finally
		{
			_rebuilding = false;
		}

		InvalidateMeasure();
		_layout.InvalidateMeasure();
	}

	private static string TitleOf(SplitPane root) =>
		string.Join(", ", EnumeratePanes(root).Where(p => p.Visibility != Visibility.Collapsed).Select(p => p.Header as string).Where(h => !string.IsNullOrEmpty(h)));

	private void ShowFloatingWindow(SplitPane root)
	{
		if (_floatingWindows.ContainsKey(root) || Window.GetWindow(this) is not { } owner)
			return;

		var toolWindow = new PaneToolWindow(root, this)
		{
			Width = root.FloatingSize.Width,
			Height = root.FloatingSize.Height
		};
		var window = new Window
		{
			Content = toolWindow,
			WindowStyle = WindowStyle.ToolWindow,
			ShowInTaskbar = false,
			SizeToContent = SizeToContent.WidthAndHeight,
			Title = TitleOf(root)
		};

		// A window can own others only once it has been shown.
		if (new WindowInteropHelper(owner).Handle != 0)
			window.Owner = owner;

		if (root.FloatingLocation is { } location)
		{
			window.WindowStartupLocation = WindowStartupLocation.Manual;
			window.Left = location.X;
			window.Top = location.Y;
		}
		else
		{
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}

		toolWindow.Loaded += (_, _) => RaiseEvent(new PaneToolWindowEventArgs(toolWindow) { RoutedEvent = ToolWindowLoadedEvent });
		window.LocationChanged += (_, _) => root.FloatingLocation = new Point(window.Left, window.Top);
		window.SizeChanged += (_, _) =>
		{
			// Once the user sizes the window, the tool window follows it instead of setting it.
			if (window.SizeToContent == SizeToContent.Manual)
			{
				toolWindow.ClearValue(WidthProperty);
				toolWindow.ClearValue(HeightProperty);
			}

			root.FloatingSize = new Size(toolWindow.ActualWidth, toolWindow.ActualHeight);
		};
		window.Closing += (_, e) => OnFloatingWindowClosing(root, e);

		_floatingWindows[root] = window;
		toolWindow.HostedContent = root;
		window.Show();
	}

	private void CloseFloatingWindow(SplitPane root)
	{
		if (!_floatingWindows.Remove(root, out var window))
			return;

		((PaneToolWindow)window.Content).HostedContent = null;
		_closingWindows = true;
		try
		{
			window.Close();
		}
		finally
		{
			_closingWindows = false;
		}
	}

	/// <summary>Closing a floating window by hand closes its panes; the window goes once they are gone.</summary>
	private void OnFloatingWindowClosing(SplitPane root, CancelEventArgs e)
	{
		if (_closingWindows)
			return;

		e.Cancel = true;
		foreach (var pane in EnumeratePanes(root).Where(HasContent).ToList())
			pane.ExecuteCommand(ContentPaneCommands.Close);
	}

	/// <summary>Takes a docked pane out into a floating window, raising PaneDragStarting and PaneDragEnded.</summary>
	internal void DragPaneOut(ContentPane pane)
	{
		var panes = new List<ContentPane> { pane };
		var starting = new PaneDragStartingEventArgs(panes) { RoutedEvent = PaneDragStartingEvent };
		RaiseEvent(starting);
		if (starting.Cancel)
			return;

		if (IsDocked(pane.PaneLocation))
			Float(pane, ScreenPoint(pane, Mouse.GetPosition(pane)));

		RaiseEvent(new PaneDragEndedEventArgs(panes) { RoutedEvent = PaneDragEndedEvent });
	}

	/// <summary>A point of the element in screen units (device-independent), or null off screen.</summary>
	private static Point? ScreenPoint(Visual element, Point point)
	{
		if (PresentationSource.FromVisual(element) is not { CompositionTarget: { } target })
			return null;

		return target.TransformFromDevice.Transform(element.PointToScreen(point));
	}

	/// <summary>Moves a pane into a new floating root, leaving a placeholder in its docked slot.</summary>
	internal void Float(ContentPane pane, Point? screenLocation)
	{
		var size = pane.ActualWidth > 0 && pane.ActualHeight > 0 ? new Size(pane.ActualWidth, pane.ActualHeight) : new Size(300, 200);
		screenLocation ??= ScreenPoint(pane, default);

		if (pane.Parent is TabGroupPane or SplitPane)
		{
			var placeholder = new ContentPanePlaceholder(pane);
			Replace(pane, placeholder);
			pane.Placeholder = placeholder;
		}

		var group = new TabGroupPane();
		group.Items.Add(pane);
		var root = new SplitPane { FloatingLocation = screenLocation, FloatingSize = size };
		root.Panes.Add(group);
		SetInitialLocation(root, InitialPaneLocation.DockableFloating);
		Panes.Add(root);
	}

	/// <summary>Docks a floating pane back into the slot it left, or on the left when that slot is gone.</summary>
	internal void Dock(ContentPane pane)
	{
		var placeholder = pane.Placeholder;
		pane.Placeholder = null;
		RemoveFromLayout(pane, this);

		if (placeholder?.Parent is not null && GetDockManager(placeholder) == this)
		{
			Replace(placeholder, pane);
		}
		else
		{
			if (placeholder is not null)
				RemoveFromLayout(placeholder, this);

			var group = new TabGroupPane();
			group.Items.Add(pane);
			var root = new SplitPane();
			root.Panes.Add(group);
			SetInitialLocation(root, InitialPaneLocation.DockedLeft);
			Panes.Add(root);
		}

		pane.Activate();
	}

	/// <summary>Puts <paramref name="replacement"/> where <paramref name="element"/> is.</summary>
	private static void Replace(FrameworkElement element, FrameworkElement replacement)
	{
		switch (element.Parent)
		{
			case TabGroupPane group:
				var selected = group.SelectedItem == element;
				var index = group.Items.IndexOf(element);
				group.Items.RemoveAt(index);
				group.Items.Insert(index, replacement);
				if (selected && replacement is ContentPane)
					group.SelectedItem = replacement;
				break;
			case SplitPane split:
				split.Panes[split.Panes.IndexOf(element)] = replacement;
				break;
		}
	}

	/// <summary>
	/// Takes the element out of its tab group or split pane, then takes out the tab groups and
	/// nested split panes left empty, and a floating root left empty.
	/// </summary>
	internal static void RemoveFromLayout(FrameworkElement element, XamDockManager? dockManager)
	{
		switch (element.Parent)
		{
			case TabGroupPane group:
				group.Items.Remove(element);
				if (group.Items.Count == 0)
					RemoveFromLayout(group, dockManager);
				break;
			case SplitPane split:
				split.Panes.Remove(element);
				if (split.Panes.Count == 0)
					RemoveFromLayout(split, dockManager);
				break;
			case null when element is SplitPane { OwnerDockManager: { } owner } root:
				// A root split pane: a floating one goes when empty; docked ones keep their side.
				if (IsFloating(GetInitialLocation(root)) && root.Panes.Count == 0)
					owner.Panes.Remove(root);
				break;
			case XamDockManager owner when element is SplitPane root:
				if (IsFloating(GetInitialLocation(root)) && root.Panes.Count == 0)
					owner.Panes.Remove(root);
				break;
		}
	}
}
