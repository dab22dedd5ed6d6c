/*
 * Provides the base classes that run application commands, plus extension methods that set and
 * reset their hotkeys. CommandBase holds the state that all commands share: name, display text,
 * hotkeys, execution requirements, a running-execution counter and timestamps. Command and
 * Command<TParameter> run the same pipeline. Execute checks its gates and calls OnExecuteBegin.
 * ExecuteInternal then takes a token from the lazily built WorkOperation and runs the private
 * overload with an IExecutionStatus, which re-checks state and calls ExecuteOverride. OnResult
 * logs the outcome, exceptions become results, and OnExecuteEnd always runs last to balance the
 * counter and stamp the end time.
 */
using System.Collections.Immutable;
using OblaRo.Collections;
using System.Diagnostics;
using OblaRo.Licensing;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using Humanizer;

namespace OblaRo.Commands;

/// <summary>
/// Parameterless CanExecute/Execute forward a null parameter, and the WPF ICommand entry points
/// cast with `as`, so an argument of another type arrives as null instead of throwing.
/// </summary>
public abstract class Command<TParameter> : CommandBase, ICommand<TParameter>
	where TParameter : class
{

	public sealed override bool CanExecute() => CanExecute(default);

	public sealed override Task<CommandResult> Execute() => Execute(default);

	bool System.Windows.Input.ICommand.CanExecute(object? parameter)
		=> CanExecute(parameter as TParameter);

	void System.Windows.Input.ICommand.Execute(object? parameter)
		=> Execute(parameter as TParameter).HandleFaulted();

	protected Command(ICommandContext commandContext)
		: base (commandContext)
	{
	}

	/// <summary>
	/// Returns false when execution is disabled, when TryPrepareParameter rejects the parameter, or
	/// when anything throws; the exception is logged, not rethrown.
	/// </summary>
	public bool CanExecute(TParameter? parameter)
	{
		try
		{
			if (!IsExecutionEnabled)
				return false;
			if (TryPrepareParameter(ref parameter))
				return CanExecuteOverride(parameter!);
		}
		catch (Exception ex)
		{
			Log.Handle(ex);
		}
		return false;
	}

	public async Task<CommandResult> Execute(TParameter? parameter)
	{
		// A rejected call returns Cancelled before OnExecuteBegin, so it touches neither the
		// running counter nor LastExecutionTime.
		if (!IsExecutionEnabled || !HasExecutionBufferElapsed || IsRepeatOfRunningExecution)
			return CommandResult.Cancelled;


		try
		{
			OnExecuteBegin();
			// Taken after OnExecuteBegin and passed to OnResult, which hands it to the activity
			// logger for completed runs.
			var begin = DateTime.UtcNow;
			CommandResult result;
			result = await ExecuteInternal(parameter);
			await OnResult(result, begin);
			return result;
		}
		catch (OperationCanceledException ex)
		{
			OnException(ex);
			return CommandResult.Cancelled;
		}
		catch (Exception ex)
		{
			OnException(ex);
			Log.Handle(ex);
			return CommandResult.FromHandledException(ex);
		}
		finally
		{
			// Runs on every path past the gate, so each OnExecuteBegin increment is matched by a
			// decrement.
			OnExecuteEnd();
		}
	}

	protected virtual async Task<CommandResult> ExecuteInternal(TParameter? parameter)
	{
		// All executions of this command share one WorkOperation; CancelsPriorExecution is passed
		// when creating the token, and the token is disposed once the run finishes or fails.
		var token = DefaultExecutionOp.CreateToken(CancelsPriorExecution);
		try
		{
			// Routes into the private overload below, which receives the IExecutionStatus for this
			// run.
			return await token.Run<TParameter?, CommandResult>(parameter!, ExecuteInternal, ExecutionHint);
		}
		finally
		{
			token?.Dispose();
		}
	}

	async Task<CommandResult> ExecuteInternal(TParameter? parameter, IExecutionStatus status)
	{
		// IsExecutionEnabled reads live context and license state, so it is checked again when the
		// work actually runs; the parameter is prepared here too because TryPrepareParameter may
		// replace it through ref.
		status.ThrowIfCancellationRequested();

		if (!IsExecutionEnabled || !TryPrepareParameter(ref parameter)
			|| (IsValidatedOnExecute && !CanExecuteOverride(parameter!)))
		{
			return CommandResult.Cancelled;
		}
		status.Title = DisplayName ?? "";

		var result = await ExecuteOverride(parameter!, status);

		// Errors collected on the status become an AggregateException unless the result is
		// cancelled or the status marks them handled; Execute catches it and returns
		// FromHandledException.
		if (!result.IsCancelled && status.HasErrors && !status.AreExceptionsHandled)
			throw new AggregateException(status.Exceptions);

		return result;
	}


	protected abstract Task<CommandResult> ExecuteOverride(TParameter parameter, IExecutionStatus progress);

	/// <summary>
	/// Default hooks accept every parameter; subclasses may rewrite it or reject it by returning
	/// false.
	/// </summary>
	protected virtual bool TryPrepareParameter(ref TParameter? parameter) => true;

	protected virtual bool CanExecuteOverride(TParameter parameter) => true;
}



/// <summary>
/// Same pipeline as Command&lt;TParameter&gt; without the parameter step; the WPF argument is
/// ignored.
/// </summary>
public abstract class Command : CommandBase, ICommand
{

	bool System.Windows.Input.ICommand.CanExecute(object? parameter) => CanExecute();

	void System.Windows.Input.ICommand.Execute(object? parameter) => Execute().HandleFaulted();

	protected Command(ICommandContext commandContext)
		: base (commandContext)
	{ }

	public sealed override bool CanExecute()
	{
		try
		{
			if (!IsExecutionEnabled)
				return false;
			return CanExecuteOverride();
		}
		catch (Exception ex)
		{
			Log.Handle(ex);
		}
		return false;
	}

	public sealed override async Task<CommandResult> Execute()
	{
		if (!IsExecutionEnabled || !HasExecutionBufferElapsed || IsRepeatOfRunningExecution)
			return CommandResult.Cancelled;


		try
		{
			OnExecuteBegin();
			var begin = DateTime.UtcNow;
			CommandResult result;
			result = await ExecuteInternal();
			await OnResult(result, begin);
			return result;
		}
		catch (OperationCanceledException ex)
		{
			OnException(ex);
			return CommandResult.Cancelled;
		}
		catch (Exception ex)
		{
			OnException(ex);
			Log.Handle(ex);
			return CommandResult.FromHandledException(ex);
		}
		finally
		{
			OnExecuteEnd();
		}
	}
	
	protected virtual async Task<CommandResult> ExecuteInternal()
	{
		var token = DefaultExecutionOp.CreateToken(CancelsPriorExecution);
		try
		{
			return await token.Run(ExecuteInternal, ExecutionHint);
		}
		finally
		{
			token?.Dispose();
		}
	}

	async Task<CommandResult> ExecuteInternal(IExecutionStatus status)
	{
		status.ThrowIfCancellationRequested();

		// No TryPrepareParameter here; only the enablement and optional CanExecuteOverride checks
		// apply.
		if (!IsExecutionEnabled || (IsValidatedOnExecute && !CanExecuteOverride()))
			return CommandResult.Cancelled;

		status.Title = DisplayName ?? "";

		var result = await ExecuteOverride(status);

		if (!result.IsCancelled && status.HasErrors && !status.AreExceptionsHandled)
			throw new AggregateException(status.Exceptions);

		return result;
	}


	protected abstract Task<CommandResult> ExecuteOverride(IExecutionStatus status);

	protected virtual bool CanExecuteOverride() => true;
}



public abstract class CommandBase : ObservableObject, ICommandBase
{
	public abstract bool CanExecute();

	public abstract Task<CommandResult> Execute();


	private readonly Lazy<WorkOperation> _defaultExecutionOp;
	private string? _displayNameMultiLine;
	private IHotkey _defaultHotkey;
	private IHotkey _hotkey;
	/// <summary>
	/// Incremented and decremented with Interlocked, and read by IsRepeatOfRunningExecution.
	/// </summary>
	private int _runningExecutions;
	/// <summary>
	/// Stopwatch ticks of the most recent begin, not a DateTime.
	/// </summary>
	private long _lastExecutionBeganTimestamp;

	/// <summary>
	/// Stamped with local time in OnExecuteEnd; MinValue lets the first execution pass
	/// HasExecutionBufferElapsed.
	/// </summary>
	protected DateTime LastExecutionTime { get; private set; } = DateTime.MinValue;

	public CommandInvalidationOptions InvalidatesWhen { get; } = new ();

	public CommandExecutionRequirements ExecutionRequires { get; } = new ();

	public bool IncludeInSearch { get; protected set; } = true;



	public event EventHandler? CanExecuteChanged;

	
	protected CommandBase(ICommandContext commandContext)
	{
		CommandContext = commandContext;
		// Defaults: revalidate on execute, require an active license, require 200 ms between
		// executions, and no invalidation triggers.
		IsValidatedOnExecute = true;
		ExecutionRequires.ValidLicense = true;
		ExecutionRequires.ElapsedSinceLastExecution = TimeSpan.FromMilliseconds(200);

		InvalidatesWhen.PresentationModeChanged = false;
		InvalidatesWhen.PlaybackStateChanged = false;
		InvalidatesWhen.ActiveMediaChanged = false;
		InvalidatesWhen.RecordSelectionChanged = false;

		// Example: "OblaRo.Commands.Media.ExportRecordsCommand" becomes CommandName
		// "Media.ExportRecords" and DisplayName "Export Records". Without ".Commands." the whole
		// full name is kept.
		var fullName = GetType().FullName;
		Guard.IsNotNull(fullName, "name");
		var commandsPart = ".Commands.";
		var commandsIndex = fullName.IndexOf(commandsPart, StringComparison.Ordinal);
		var commandsIndexPlus = commandsIndex < 0 ? 0 : commandsIndex + commandsPart.Length;
		fullName = fullName[commandsIndexPlus..];
		var commandPart = "Command";
		if (fullName.EndsWith(commandPart))
			fullName = fullName[..^commandPart.Length];
		CommandName = fullName;
		// Only the last dotted segment is humanized, so "Media.ExportRecords" gives "Export
		// Records".
		DisplayName = fullName.Split('.').Last().Humanize(LetterCasing.Title);
		Category = CommandCategory.General;
		_hotkey = CommandContext.CommandManager.CreateHotkey();
		_defaultHotkey = CommandContext.CommandManager.CreateHotkey();
		// The factory runs on first use, so it captures DisplayName and the Dispatcher choice as
		// they are at that moment; later changes to ExecutionHint or IsSynchronous do not reach
		// the existing WorkOperation.
		_defaultExecutionOp = new (() =>
			new WorkOperation(DisplayName!, Dispatcher, CommandContext.WorkList));
	}



	public void Invalidate()
	{
		// The handler is copied first, so an unsubscribe between the check and the call cannot
		// null it; the event is raised on the main thread.
		var handler = CanExecuteChanged;
		if (handler is not null)
			CommandContext.MainThreadDispatcher.InvokeChecked(() => handler(this, EventArgs.Empty));
	}




	/// <summary>
	/// These overloads all end in the virtual out-parameter overload, discarding isInNotebookTree
	/// where not wanted.
	/// </summary>
	protected IReadOnlyArray<IRecord> GetRecords(
		object? parameter,
		bool getAttachmentsIfPossible,
		bool fallbackToMediaBarSelection = true)
		=> GetRecords<IRecord>(parameter, getAttachmentsIfPossible, fallbackToMediaBarSelection, out _);

	protected IReadOnlyArray<IRecord> GetRecords(
		object? parameter,
		bool getAttachmentsIfPossible,
		bool fallbackToMediaBarSelection,
		out bool? isInNotebookTree)
		=> GetRecords<IRecord>(parameter, getAttachmentsIfPossible, fallbackToMediaBarSelection, out isInNotebookTree);


	protected IReadOnlyArray<TRecord> GetRecords<TRecord>(
		object? parameter,
		bool getAttachmentsIfPossible,
		bool fallbackToMediaBarSelection)
		where TRecord : class, IRecord
		=> GetRecords<TRecord>(parameter, getAttachmentsIfPossible, fallbackToMediaBarSelection, out _);

	/// <summary>
	/// With includeDescendants, each record is followed by its loaded descendants: depth first,
	/// or level by level with breadthFirst. A record reached twice is listed once.
	/// </summary>
	protected IReadOnlyArray<TRecord> GetRecords<TRecord>(
		object? parameter,
		bool getAttachmentsIfPossible = false,
		bool fallbackToMediaBarSelection = true,
		bool includeDescendants = false,
		bool breadthFirst = false)
		where TRecord : class, IRecord
	{
		// Without descendants this matches the plain overload; note that this overload's default
		// for fallbackToMediaBarSelection is true.
		if (!includeDescendants)
			return GetRecords<TRecord>(parameter, getAttachmentsIfPossible, fallbackToMediaBarSelection, out _);

		// Seeded with every record as IRecord, so nodes that are not TRecord are still walked for
		// their children and filtered out only at the end.
		var pending = new LinkedList<IRecord>(GetRecords<IRecord>(parameter, getAttachmentsIfPossible, fallbackToMediaBarSelection, out _));
		var visited = new List<IRecord>();
		while (pending.First is { } node)
		{
			pending.RemoveFirst();
			// Duplicates are found by IsEquivalent with a linear scan of visited, not by
			// reference.
			if (visited.Any(v => v.IsEquivalent(node.Value)))
				continue;

			visited.Add(node.Value);
			var children = (node.Value as IParentRecord)?.Children?.OfType<IRecord>() ?? [];
			// Breadth-first appends children; depth-first pushes them reversed to the front so the
			// first child comes next. A with children B, C and B with child D gives A, B, D, C
			// depth-first and A, B, C, D breadth-first.
			if (breadthFirst)
				foreach (var child in children)
					pending.AddLast(child);
			else
				foreach (var child in children.Reverse())
					pending.AddFirst(child);
		}

		return visited.ToReadOnlyWhereOfType<TRecord>();
	}

	/// <summary>
	/// The parameter is matched in order: a record array, a single record, then IHasRecords;
	/// anything else counts as empty.
	/// </summary>
	protected virtual IReadOnlyArray<TRecord> GetRecords<TRecord>(
		object? parameter,
		bool getAttachmentsIfPossible,
		bool fallbackToMediaBarSelection,
		out bool? isInNotebookTree)
		where TRecord : class, IRecord
	{
		// Stays null unless the fallback found active content.
		isInNotebookTree = null;
		IReadOnlyArray<IRecord> rs = ReadOnlyArray<IRecord>.Empty;
		if (parameter is IReadOnlyArray<IRecord> msC)
			rs = msC;
		else if (parameter is IRecord m)
			rs = ReadOnlyArray.AsReadOnlyArrayOf(m);
		else if (parameter is IHasRecords hsr)
			rs = hsr.Records;
		// if no input parameter was provided, then, if possible, get the selected nodes out of the (media bar) content
		if (rs == null || rs.Count == 0)
		{
			if (fallbackToMediaBarSelection)
			{
				var content = CommandContext.NavigationService.MediaBar.ActiveContent;
				if (content is not null)
					isInNotebookTree = content.ViewModelContext.RootItemType == typeof(Notebook);
				// With no active content rs becomes null, and the check below returns an empty
				// array.
				rs = content?.TreeItems.SelectedDescendants
					.SelectToReadOnlyWhereNotNull(d => d.Item);
			}

			if (rs == null || rs.Count == 0)
				return ReadOnlyArray<TRecord>.Empty;
		}

		// Tries GetAttachmentOrSelf with its default argument, then with false, and returns the
		// first pass that yields any TRecord; otherwise it filters rs itself.
		if (getAttachmentsIfPossible)
		{
			var attachments = rs
				.SelectToReadOnlyWhereNotNull(r => Record.GetAttachmentOrSelf(r) as TRecord);
			if (attachments.Count > 0)
				return attachments;
			var attachments2 = rs
				.SelectToReadOnlyWhereNotNull(r => Record.GetAttachmentOrSelf(r, false) as TRecord);
			if (attachments2.Count > 0)
				return attachments2;
			return rs.ToReadOnlyWhereOfType<TRecord>();
		}


		return rs.ToReadOnlyWhereOfType<TRecord>();
	}

	
	
	protected void OnExecuteBegin()
	{
		Volatile.Write(ref _lastExecutionBeganTimestamp, Stopwatch.GetTimestamp());
		Interlocked.Increment(ref _runningExecutions);
		Log.Info($"Command {CommandName}: Execute begin");
	}

	protected void OnExecuteEnd()
	{
		Interlocked.Decrement(ref _runningExecutions);
		// Recorded on every completed, cancelled or failed run, so the between-execution buffer
		// counts from the end of the previous run.
		LastExecutionTime = DateTime.Now;
	}

	/// <summary>
	/// A null result logs a rejection; only a completed result is written to the case's activity
	/// logger, and only when the case can be held, with the hold disposed afterwards. A result
	/// matching none of the branches is not logged.
	/// </summary>
	protected async Task OnResult(CommandResult? result, DateTime beginTime)
	{
		if (result is null)
		{
			Log.Info($"Command {CommandName}: Execute rejected");
		}
		else if (result.Value.IsCancelled)
		{
			Log.Info($"Command {CommandName}: Execute cancelled via return");
		}
		else if (result.Value.HasException)
		{
			Log.Info($"Command {CommandName}: Execute failed via return");
		}
		else if (result.Value.IsCompleted)
		{
			Log.Info($"Command {CommandName}: Execute complete");
			if (CommandContext.Case.TryHold(out var cx))
				using (cx)
					await cx.ActivityLogger.LogCommandExecution(this, beginTime);
		}
	}

	protected void OnException(Exception? ex)
	{
		switch (ex)
		{
			case OperationCanceledException:
				Log.Info($"Command {CommandName}: Execute cancelled by exception");
				break;

			case null:
				break;

			default:
				Log.Info($"Command {CommandName}: Execute failed by exception");
				break;
		}
	}



	/// <summary>
	/// Requires the context to allow execution and, unless ExecutionRequires.ValidLicense was
	/// cleared, an active license.
	/// </summary>
	protected bool IsExecutionEnabled => CommandContext.IsExecutionEnabled
		&& (CommandContext.LicenseStatus.IsActive() || !ExecutionRequires.ValidLicense);
	
	/// <summary>
	/// The long-running hint wins over IsSynchronous.
	/// </summary>
	protected IDispatcher Dispatcher
		=> ExecutionHint.HasFlag(ExecutionHint.IsLongRunning)
			? TaskDispatcher.LongRunning
			: IsSynchronous
				? TaskDispatcher.CurrentThread
				: TaskDispatcher.Default;

	protected bool IsLongRunning
	{
		get => ExecutionHint.HasFlag(ExecutionHint.IsLongRunning);
		set
		{
			if (value)
				ExecutionHint |= ExecutionHint.IsLongRunning;
			else
				ExecutionHint &= ~ExecutionHint.IsLongRunning;
		}
	}

	protected bool HasResults
	{
		get => ExecutionHint.HasFlag(ExecutionHint.HasResults);
		set
		{
			if (value)
				ExecutionHint |= ExecutionHint.HasResults;
			else
				ExecutionHint &= ~ExecutionHint.HasResults;
		}
	}

	protected ExecutionHint ExecutionHint { get; set; }

	protected bool IsSynchronous { get; set; }

	protected bool CancelsPriorExecution { get; set; }

	public TimeSpan? DropsRepeatsWhileExecutingFor { get; protected set; }

	protected bool IsRepeatOfRunningExecution
	{
		get
		{
			// Only applies while a window is set and at least one execution is running. With a 2 s
			// window and a run that began 500 ms ago and is still going, a new call is dropped as
			// Cancelled.
			if (DropsRepeatsWhileExecutingFor is { } window &&
				Volatile.Read(in _runningExecutions) > 0)
			{
				long began = Volatile.Read(in _lastExecutionBeganTimestamp);
				return Stopwatch.GetElapsedTime(began) < window;
			}

			return false;
		}
	}

	protected bool HasExecutionBufferElapsed
		=> DateTime.Now.Subtract(LastExecutionTime) >= ExecutionRequires.ElapsedSinceLastExecution;
	protected WorkOperation DefaultExecutionOp => _defaultExecutionOp.Value;

	public ICommandContext CommandContext { get; }
	protected IMessenger Messenger => CommandContext.Messenger;
	protected INavigationService NavigationService => CommandContext.NavigationService;
	protected IAppSettings AppSettings => CommandContext.AppSettings;


	public bool IsValidatedOnExecute { get; protected set; }

	public string CommandName { get; protected set; }

	public virtual string DisplayName { get; protected set; }

	public virtual string? SearchHints { get; protected set; }

	public virtual string DisplayNameMultiLine
	{
		// Falls back to DisplayName until a multi-line text is set.
		get => _displayNameMultiLine ?? DisplayName;
		set => _displayNameMultiLine = value;
	}

	public CommandCategory Category { get; protected set; }

	public IHotkey DefaultHotkey
	{
		get => _defaultHotkey;
		set => Notifier.SetProperty(ref _defaultHotkey, value);
	}

	public IHotkey Hotkey
	{
		get => _hotkey;
		set => Notifier.SetProperty(ref _hotkey, value);
	}

	/// <summary>
	/// False when Hotkey is null or IsNone.
	/// </summary>
	public bool HasHotkey => Hotkey?.IsNone is false;

	public bool IsHotkeyOverridden => !DefaultHotkey.IsEquivalent(Hotkey);

	/// <summary>
	/// Hotkeys start read-only; SetHotkey and ResetHotkey throw and TrySetHotkey refuses while this
	/// is set.
	/// </summary>
	private bool _isHotkeyReadOnly = true;
	public bool IsHotkeyReadOnly
	{
		get => _isHotkeyReadOnly;
		set => Notifier.SetProperty(ref _isHotkeyReadOnly, value);
	}

	public int Priority { get; set; }
}


public static class CommandExtensions
{
	/// <summary>
	/// The command manager's default hotkey: it becomes the command's default and its hotkey, which users may then change.
	/// </summary>
	public static bool TrySetHotkey(this ICommand c, string hotkey) => c.TrySetHotkey(hotkey, true, true);

	public static bool TrySetHotkey(this ICommand c, string hotkey, bool isDefault, bool forceUnsetReadOnly = false)
	{
		try
		{
			// A read-only command is refused unless forced; forcing clears the flag before
			// parsing, so it stays cleared even if the string then fails.
			if (c.IsHotkeyReadOnly && !forceUnsetReadOnly)
				return false;

			if (forceUnsetReadOnly)
				c.IsHotkeyReadOnly = false;
			var h = c.CommandContext.CommandManager.CreateHotkey(hotkey);
			SetHotkey(c, h, isDefault);
			return true;
		}
		catch (ArgumentException) { }
		return false;
	}
	

	public static void SetHotkey(this ICommand c, IHotkey hotkey, bool isDefault)
	{
		if (c.IsHotkeyReadOnly)
			throw new InvalidOperationException();

		// A null hotkey becomes a fresh one from the command manager; clones are stored so the
		// command does not share the caller's instance.
		hotkey ??= c.CommandContext.CommandManager.CreateHotkey();
		if (isDefault)
			c.DefaultHotkey = ((ICanClone<IHotkey>)hotkey).Clone();
		c.Hotkey = ((ICanClone<IHotkey>)hotkey).Clone();
	}

	public static void ResetHotkey(this ICommand c)
	{
		if (c.IsHotkeyReadOnly)
			throw new InvalidOperationException();

		// If DefaultHotkey is null the clone is null too, and a fresh hotkey is used.
		c.Hotkey = ((ICanClone<IHotkey>)c.DefaultHotkey)?.Clone()
			?? c.CommandContext.CommandManager.CreateHotkey();
	}
}
