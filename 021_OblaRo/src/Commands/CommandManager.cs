using OblaRo.Collections;
using OblaRo.Messaging;
using OblaRo.Services;

using System.Threading.Tasks;


namespace OblaRo.Commands;

/// <summary>
/// Provides an implementation of <see cref="ICommandManager"/>.
/// </summary>
public abstract class CommandManager : ServiceBase,
  ICommandManager
{
  /// <summary>
  /// Lazy because Commands takes an ICommandManager in its constructor. Resolving ICommands eagerly
  /// here would need this manager before it exists, so Commands must not be read during
  /// construction.
  /// </summary>
  private readonly Lazy<ICommands> _commands;
  private readonly Lazy<ICommandContext> _commandContext;
  private readonly Func<IHotkey> _hotkeyFactory;
  private readonly Func<string, IHotkey> _stringHotkeyFactory;

  protected CommandManager(
    Lazy<ICommands> commands,
    Func<IHotkey> hotkeyFactory,
    Func<string, IHotkey> stringHotkeyFactory,
    Lazy<ICommandContext> commandContext,
    Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
  {
    _commandContext = commandContext;
    _hotkeyFactory = hotkeyFactory;
    _stringHotkeyFactory = stringHotkeyFactory;
    _commands = commands;

    // Default undo and redo shortcuts, built through the string factory. The setters are
    // protected, so a subclass constructor, which runs after this one, can replace them.
    UndoHotkey = CreateHotkey("Ctrl+Z");
    RedoHotkey = CreateHotkey("Ctrl+Y");
  }

  public IHotkey CreateHotkey()
  {
    return _hotkeyFactory();
  }

  public IHotkey CreateHotkey(string hotkey)
  {
    return _stringHotkeyFactory(hotkey);
  }

  /// <summary>
  /// Invoked when the command manager is initialized within the dependency injection framework.
  /// </summary>
  public virtual Task Initialize()
  {
    // The casts pick which message type each registration listens for. HandleCaseChanged accepts
    // any CaseMessage, so one handler serves all four case messages below.
    OblaRoContext.AppMessenger.Register(this, (Func<object, LicenseStatusChangedMessage, CancellationToken, Task>)HandleLicenseStatusChanged);
    OblaRoContext.AppMessenger.Register(this, (Func<object, CaseCloseRequestedMessage, CancellationToken, Task>)HandleCaseChanged);
    OblaRoContext.AppMessenger.Register(this, (Func<object, CaseCloseCancelledMessage, CancellationToken, Task>)HandleCaseChanged);
    OblaRoContext.AppMessenger.Register(this, (Func<object, CaseClosedMessage, CancellationToken, Task>)HandleCaseChanged);
    OblaRoContext.AppMessenger.Register(this, (Func<object, CaseOpenedMessage, CancellationToken, Task>)HandleCaseChanged);
    OblaRoContext.AppMessenger.Register(this, (Func<object, PresentationRecordChangedMessage, CancellationToken, Task>)HandlePresentationContentChanged);
    OblaRoContext.AppMessenger.Register(this, (Func<object, PresentationModeChangedMessage, CancellationToken, Task>)HandlePresentationModeChanged);

    // Evaluates every command's availability once at start-up, before any of the messages above
    // has arrived.
    return InvalidateAll();
  }

  /// <summary>
  /// Invalidates all <see cref="OblaRo.Commands.ICommands.All"/> to ensure predicates are recalculated,
  /// and then broadcasts <see cref="RequeryRequestedMessage"/> for the UI to requery the commands.
  /// </summary>
  public Task InvalidateAll(bool forceFullRequery = false)
  {
    return Invalidate(Commands.All, forceFullRequery);
  }

  /// <summary>
  /// Invalidates all <see cref="OblaRo.Commands.ICommands.All"/> where <see cref="OblaRo.Commands.InvalidationConfiguration.PlaybackStateChanged"/>,
  /// and then broadcasts <see cref="RequeryRequestedMessage"/> for the UI to requery the commands.
  /// </summary>
  public Task InvalidateTimelineCommands()
  {
    return Invalidate(c => c.InvalidatesWhen.PlaybackStateChanged);
  }

  /// <summary>
  /// Invalidates all <see cref="OblaRo.Commands.ICommands.All"/>, where <see cref="OblaRo.Commands.InvalidationConfiguration.PresentationModeChanged"/>, and then broadcasts
  /// <see cref="RequeryRequestedMessage"/> for the UI to requery the commands.
  /// </summary>
  public Task InvalidatePresentationModeCommands()
  {
    return Invalidate(c => c.InvalidatesWhen.PresentationModeChanged);
  }

  /// <summary>
  /// Invalidates the commands found within <see cref="OblaRo.Commands.ICommands.All"/>, matching the supplied
  /// <paramref name="predicate"/> and then broadcasts <see cref="RequeryRequestedMessage"/>
  /// for the UI to requery the specified commands.
  /// </summary>
  protected Task Invalidate(Func<ICommand, bool> predicate)
  {
    // ToReadOnly runs the filter on the calling thread, so the dispatched work gets a fixed list.
    // The first read of Commands.All can also happen here.
    return Invalidate(Commands.All.Where(predicate).ToReadOnly());
  }

  /// <summary>
  /// Invalidates the supplied <paramref name="commands"/> and then broadcasts <see cref="RequeryRequestedMessage"/>
  /// for the UI to requery the specified commands.
  /// </summary>
  protected virtual Task Invalidate(IReadOnlyArray<ICommand> commands, bool forceFullRequery = false)
  {
    // Invalidation and property-change notifications are raised on the main thread. The returned
    // task completes when that work has run there.
    return OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
    {
      foreach (var command in commands)
      {
        command.Invalidate();
      }

      // Notifies every command property, not only the ones invalidated above.
      Commands.NotifyAll();

      if (forceFullRequery)
      {
        // the base-implementation of ForceRequery renders this call a NOOP by default.
        ForceRequery();
      }
    });
  }

  /// <summary>
  /// Subclasses override this to do a full requery; by default it returns a completed task.
  /// </summary>
  protected virtual Task ForceRequery()
  {
    return Task.CompletedTask;
  }

  public IHotkey UndoHotkey { get; protected set; }
  public IHotkey RedoHotkey { get; protected set; }

  public ICommandContext CommandContext
  {
    get { return _commandContext.Value; }
  }

  public ICommands Commands
  {
    get { return _commands.Value; }
  }

  /// <summary>
  /// Shared by close-requested, close-cancelled, closed and opened. Only commands flagged
  /// CaseChanged are refreshed.
  /// </summary>
  private Task HandleCaseChanged(object a, CaseMessage msg, CancellationToken t)
  {
    return Invalidate(c => c.InvalidatesWhen.CaseChanged);
  }

  private Task HandleLicenseStatusChanged(object a, LicenseStatusChangedMessage msg, CancellationToken t)
  {
    // Refreshes every command rather than a flagged subset. The task handed back to the messenger
    // is already complete and does not track that work.
    InvalidateAll();
    return Task.CompletedTask;
  }

  private Task HandlePresentationContentChanged(object a, PresentationRecordChangedMessage msg, CancellationToken t)
  {
    return Invalidate(c => c.InvalidatesWhen.ActiveMediaChanged);
  }

  private Task HandlePresentationModeChanged(object a, PresentationModeChangedMessage msg, CancellationToken t)
  {
    return Invalidate(c => c.InvalidatesWhen.PresentationModeChanged);
  }

  private void HandleRecordSelectionsChanged(object sender, EventArgs e)
  {
    Invalidate(c => c.InvalidatesWhen.RecordSelectionChanged);
  }
}
