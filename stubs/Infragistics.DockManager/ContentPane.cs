// Stand-in for Infragistics' WPF dock manager (not served here): a pane that holds one view under a
// caption showing its header (HeaderTemplate applies). It runs the pane commands (ExecuteCommand, or
// as the target of ContentPaneCommands) and raises their events on itself and then on its dock manager.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Windows.Controls.Events;
using Infragistics.Windows.DockManager.Events;

namespace Infragistics.Windows.DockManager;

public class ContentPane : HeaderedContentControl
{
	public static readonly DependencyProperty SerializationIdProperty = DependencyProperty.Register(
		nameof(SerializationId), typeof(string), typeof(ContentPane), new PropertyMetadata(string.Empty));

	public static readonly DependencyProperty CloseActionProperty = DependencyProperty.Register(
		nameof(CloseAction), typeof(PaneCloseAction), typeof(ContentPane), new PropertyMetadata(PaneCloseAction.HidePane));

	public static readonly RoutedEvent ClosingEvent = EventManager.RegisterRoutedEvent(
		nameof(Closing), RoutingStrategy.Direct, typeof(EventHandler<PaneClosingEventArgs>), typeof(ContentPane));

	public static readonly RoutedEvent ClosedEvent = EventManager.RegisterRoutedEvent(
		nameof(Closed), RoutingStrategy.Direct, typeof(EventHandler<PaneClosedEventArgs>), typeof(ContentPane));

	public static readonly RoutedEvent ExecutingCommandEvent = EventManager.RegisterRoutedEvent(
		nameof(ExecutingCommand), RoutingStrategy.Direct, typeof(EventHandler<ExecutingCommandEventArgs>), typeof(ContentPane));

	public static readonly RoutedEvent ExecutedCommandEvent = EventManager.RegisterRoutedEvent(
		nameof(ExecutedCommand), RoutingStrategy.Direct, typeof(EventHandler<ExecutedCommandEventArgs>), typeof(ContentPane));

	public static readonly RoutedEvent OptionsMenuOpeningEvent = EventManager.RegisterRoutedEvent(
		nameof(OptionsMenuOpening), RoutingStrategy.Direct, typeof(EventHandler<PaneOptionsMenuOpeningEventArgs>), typeof(ContentPane));

	private static long _activations;

	static ContentPane()
	{
		// No theme holds a style for the stand-in's pane: it takes its own template.
		DefaultStyleKeyProperty.OverrideMetadata(typeof(ContentPane), new FrameworkPropertyMetadata(typeof(ContentPane)));
		TemplateProperty.OverrideMetadata(typeof(ContentPane), new FrameworkPropertyMetadata(CreateTemplate()));
	}

	public ContentPane()
	{
		foreach (var command in ContentPaneCommands.All)
		{
			CommandBindings.Add(new CommandBinding(command,
				(_, e) => { ExecuteCommand(command); e.Handled = true; },
				(_, e) => { e.CanExecute = CanExecuteCommand(command); e.Handled = true; }));
		}

		IsKeyboardFocusWithinChanged += (_, e) =>
		{
			if (e.NewValue is true)
				LastActivation = Interlocked.Increment(ref _activations);
		};
	}

	/// <summary>Names the pane in saved layouts, for the application to rebuild its content from.</summary>
	public string SerializationId
	{
		get => (string)GetValue(SerializationIdProperty);
		set => SetValue(SerializationIdProperty, value);
	}

	public PaneCloseAction CloseAction
	{
		get => (PaneCloseAction)GetValue(CloseActionProperty);
		set => SetValue(CloseActionProperty, value);
	}

	public PaneLocation PaneLocation => XamDockManager.GetPaneLocation(this);

	/// <summary>The slot this pane left when it floated.</summary>
	internal ContentPanePlaceholder? Placeholder { get; set; }

	internal long LastActivation { get; private set; }

	public event EventHandler<PaneClosingEventArgs> Closing
	{
		add => AddHandler(ClosingEvent, value);
		remove => RemoveHandler(ClosingEvent, value);
	}

	public event EventHandler<PaneClosedEventArgs> Closed
	{
		add => AddHandler(ClosedEvent, value);
		remove => RemoveHandler(ClosedEvent, value);
	}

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

	public event EventHandler<PaneOptionsMenuOpeningEventArgs> OptionsMenuOpening
	{
		add => AddHandler(OptionsMenuOpeningEvent, value);
		remove => RemoveHandler(OptionsMenuOpeningEvent, value);
	}

	/// <summary>
	/// Runs a pane command. Returns false when the command can't run here or a handler of
	/// ExecutingCommand (on the pane or its dock manager) or of Closing cancelled it.
	/// </summary>
	public bool ExecuteCommand(RoutedCommand command)
	{
		if (!CanExecuteCommand(command))
			return false;

		var dockManager = XamDockManager.GetDockManager(this);
		var executing = new ExecutingCommandEventArgs(command) { RoutedEvent = ExecutingCommandEvent };
		RaiseEvent(executing);
		if (!executing.Cancel && dockManager is not null)
		{
			var managerExecuting = new ExecutingCommandEventArgs(command) { RoutedEvent = XamDockManager.ExecutingCommandEvent };
			dockManager.RaiseEvent(managerExecuting);
			executing.Cancel = managerExecuting.Cancel;
		}

		if (executing.Cancel || !Run(command, dockManager))
			return false;

		RaiseEvent(new ExecutedCommandEventArgs(command) { RoutedEvent = ExecutedCommandEvent });
		dockManager?.RaiseEvent(new ExecutedCommandEventArgs(command) { RoutedEvent = XamDockManager.ExecutedCommandEvent });
		return true;
	}

	/// <summary>Shows the pane, brings its tab to the front and gives it focus.</summary>
	public void Activate()
	{
		if (Visibility == Visibility.Collapsed)
			SetCurrentValue(VisibilityProperty, Visibility.Visible);

		if (Parent is TabGroupPane group)
			group.SelectedItem = this;

		LastActivation = Interlocked.Increment(ref _activations);
		Window.GetWindow(this)?.Activate();
		if (Content is UIElement content && content.Focusable)
			content.Focus();
		else
			Focus();
	}

	protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
	{
		base.OnPropertyChanged(e);
		if (e.Property == VisibilityProperty)
		{
			(Parent as TabGroupPane)?.EnsureShownSelection();
			XamDockManager.NotifyStructureChanged(this);
		}
	}

	/// <summary>The caption (the header in its template) above the content, on the pane's background.</summary>
	private static ControlTemplate CreateTemplate()
	{
		var header = new FrameworkElementFactory(typeof(ContentPresenter));
		header.SetValue(ContentPresenter.ContentSourceProperty, nameof(Header));
		header.SetValue(DockPanel.DockProperty, Dock.Top);
		var content = new FrameworkElementFactory(typeof(ContentPresenter));
		var panel = new FrameworkElementFactory(typeof(DockPanel));
		panel.AppendChild(header);
		panel.AppendChild(content);
		var border = new FrameworkElementFactory(typeof(Border));
		border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
		border.AppendChild(panel);

		var template = new ControlTemplate(typeof(ContentPane)) { VisualTree = border };
		template.Seal();
		return template;
	}

	internal bool CanExecuteCommand(ICommand command)
	{
		var location = PaneLocation;
		if (command == ContentPaneCommands.Close)
			return true;
		if (command == ContentPaneCommands.CloseAllButThis)
			return Parent is TabGroupPane group && group.Items.OfType<ContentPane>().Any(p => p != this);
		if (command == ContentPaneCommands.ToggleDockedState)
			return XamDockManager.IsDocked(location) || location == PaneLocation.Floating;
		if (command == ContentPaneCommands.ChangeToFloatingOnly)
			return XamDockManager.IsDocked(location) || location == PaneLocation.Floating;
		if (command == ContentPaneCommands.ChangeToDockable)
			return location == PaneLocation.FloatingOnly;
		// In this stub every other pane command cannot run, pinning among them. The Infragistics
		// pane runs those commands as well.
		return false;
	}

	private bool Run(RoutedCommand command, XamDockManager? dockManager)
	{
		if (command == ContentPaneCommands.Close)
			return Close(dockManager);

		if (command == ContentPaneCommands.CloseAllButThis)
		{
			foreach (var other in ((TabGroupPane)Parent).Items.OfType<ContentPane>().Where(p => p != this).ToList())
				other.ExecuteCommand(ContentPaneCommands.Close);
			return true;
		}

		if (dockManager is null)
			return false;

		if (command == ContentPaneCommands.ToggleDockedState)
		{
			if (PaneLocation == PaneLocation.Floating)
				dockManager.Dock(this);
			else
				dockManager.Float(this, null);
			return true;
		}

		if (command == ContentPaneCommands.ChangeToFloatingOnly)
		{
			if (PaneLocation != PaneLocation.Floating)
				dockManager.Float(this, null);
			if (XamDockManager.GetRootPane(this) is { } floatingRoot)
				XamDockManager.SetInitialLocation(floatingRoot, InitialPaneLocation.FloatingOnly);
			return true;
		}

		if (command == ContentPaneCommands.ChangeToDockable && XamDockManager.GetRootPane(this) is { } root)
		{
			XamDockManager.SetInitialLocation(root, InitialPaneLocation.DockableFloating);
			return true;
		}

		return false;
	}

	private bool Close(XamDockManager? dockManager)
	{
		var closing = new PaneClosingEventArgs { RoutedEvent = ClosingEvent };
		RaiseEvent(closing);
		if (closing.Cancel)
			return false;

		if (CloseAction == PaneCloseAction.RemovePane)
		{
			if (Placeholder is { } placeholder)
			{
				Placeholder = null;
				XamDockManager.RemoveFromLayout(placeholder, dockManager);
			}

			XamDockManager.RemoveFromLayout(this, dockManager);
		}
		else
		{
			SetCurrentValue(VisibilityProperty, Visibility.Collapsed);
		}

		RaiseEvent(new PaneClosedEventArgs { RoutedEvent = ClosedEvent });
		return true;
	}
}
