/*
 * Base for diagnostic tools that work on a case database file. It keeps the chosen DatabasePath,
 * which defaults to the open case's database, and opens that file with a copy of the app's
 * database settings. The work itself runs through an execution token. Progress is shown through
 * Status, PercentComplete, MessageLog and LastMessage. ResetStatus clears these whenever the path
 * changes or the view reappears while idle, and closing the view cancels any run still active.
 */
using OblaRo.Data;
using OblaRo.IO;
using Humanizer.Bytes;

namespace OblaRo.ViewModels.Diagnostics;

public abstract class DatabaseToolViewModelBase : ViewModelBase, IDatabaseToolViewModel
{
	protected DatabaseToolViewModelBase(IDataContext dataContext, IViewModelContext viewModelContext)
		: base(viewModelContext)
	{
		DataContext = dataContext;
	}
	public async Task BrowseForDatabase()
	{
		// Start from the current path's folder; if that path isn't an existing file and a case is
		// open, use the case's database path instead.
		var initialPath = DatabasePath;
		if (!OblaRoContext.FileManager.IsFile(initialPath) && ViewModelContext.Case.TryHold(out var ctx))
		{
			using (ctx)
			{
				initialPath = ctx.CasePaths.Database;
			}
		}
		// Stripping the file name makes the dialog open in the containing folder.
		initialPath = Path.GetDirectoryName(initialPath);
		string title = "Choose Database File";
		var filter = new FileFilter("OblaRo Database Files", "sqlite");
		var result = await NavigationService.ShowOpenFileDialog(filter, initialPath, title);
		if (!result.Result)
			return;
		// Only the first chosen file is used; assigning it goes through the DatabasePath setter,
		// which rechecks existence and resets the status.
		var path = result.Paths[0];
		DatabasePath = path;
	}
	protected async Task<TResult?> DoWithDatabase<TResult>(
		ICaseDatabase db,
		Func<ICaseDatabase, IExecutionStatus, TResult?> func)
	{
		// The token is disposed when the method leaves, whether the work finished, failed or was
		// cancelled.
		using var token = DataContext.UtilityOp.CreateToken();
		try
		{
			// Publishing the token lets OnViewDisappearing cancel this run.
			DoWithDatabaseToken = token;
			return await token.Run((t) => func.Invoke(db, t));
		}
		finally
		{
			// The reference is cleared only if no later run has replaced it, so an overlapping
			// call keeps its own token cancellable.
			if (DoWithDatabaseToken == token)
				DoWithDatabaseToken = null;
		}
	}
	protected async Task DoWithDatabase(ICaseDatabase db, Action<ICaseDatabase, IExecutionStatus> action)
	{
		using var token = DataContext.UtilityOp.CreateToken();
		try
		{
			DoWithDatabaseToken = token;
			await token.Run((t) => action.Invoke(db, t));
		}
		finally
		{
			if (DoWithDatabaseToken == token)
				DoWithDatabaseToken = null;
		}
	}
	protected bool TryGetDatabaseInfo(string? path, out FileDatabaseInfo? info, out ICaseDatabase? db)
	{
		info = null;

		db = null;
		// Returns false for a null or empty path, a path that isn't a file, or any exception while
		// opening; in that last case db may already be assigned.
		if (string.IsNullOrEmpty(path))
			return false;
		path = OblaRoContext.FileManager.PreparePath(path, PathPrepareFlags.None);
		if (!OblaRoContext.FileManager.IsFile(path))
			return false;
		try
		{
			// Each open gets a clone of the app's database settings rather than the shared
			// instance.
			var dbSettings = AppSettings.Database.Clone(true);
			db = DataContext.GetCaseDatabase(path, dbSettings);
			var fileInfo = new FileInfo(db.Path);
			info = new()
			{
				Path = db.Path,
				CreatedDate = fileInfo.CreationTime,
				ModifiedDate = fileInfo.LastWriteTime,
				Size = ByteSize.FromBytes(fileInfo.Length),
			};
			return true;
		}
		catch
		{
			return false;
		}
	}
	protected ICaseDatabase GetCaseDatabase()
	{
		// Throws when no path is chosen, so callers need DatabasePath set first.
		var path = DatabasePath ?? throw new InvalidOperationException();
		var settings = AppSettings.Database.Clone(true);
		return DataContext.GetCaseDatabase(path, settings);
	}
	protected CaseDatabaseLock HoldCaseExclusively(ICaseDatabase db, IExecutionStatus status)
	{
		// Requests a write-exclusive lock on the database file using the status's cancellation
		// token; the callback adds a waiting note to the log. The caller receives the lock.
		var lck = CaseDatabaseLock.Acquire(
			db.Path,
			LockFileMode.WriteExclusive,
			DataContext.FileManager,
			status.CancellationToken,
			() => AddMessageToLog("Waiting for another computer to finish with the case..."));
		return lck;
	}
	protected void AddMessageToLog(string message)
	{
		LastMessage = message;
		// Each message ends with Str.Nl, so the log reads one message per line.
		MessageLog = MessageLog + message + Str.Nl;
	}
	protected virtual void ResetStatus()
	{
		Status = "Idle";
		MessageLog = string.Empty;
		LastMessage = string.Empty;
		PercentComplete = 0;
	}
	protected override void OnViewAppeared()
	{
		base.OnViewAppeared();
		// Skipped while a run is in progress, so returning to the view keeps its path and
		// progress.
		if (!IsWorking)
		{
			string? path = null;
			if (ViewModelContext.Case.TryHold(out var caseCtx))
			{
				using (caseCtx)
				{
					path = caseCtx.CasePaths.Database;
				}
			}
			DatabasePath = path;
			ResetStatus();
		}
	}
	protected override void OnViewDisappearing()
	{
		// Only an active run is cancelled and noted; the token reference is dropped either way.
		if (DoWithDatabaseToken?.IsActive ?? false)
		{
			Status = "Cancelling...";
			AddMessageToLog("Cancelling because tool was closed...");
			DoWithDatabaseToken?.TryCancel(false);
		}
		DoWithDatabaseToken = null;
		base.OnViewDisappearing();
	}
	protected ExecutionToken? DoWithDatabaseToken { get; private set; }
	protected IDataContext DataContext { get; }
	private bool _databaseExists;
	private bool _isWorking;
	private string _status = null!;
	private string _messageLog = null!;
	private string _lastMessage = null!;
	private float _percentComplete;
	public new bool IsVisible
	{
		get => base.IsVisible;
		set => base.IsVisible = value;
	}
	public bool IsWorking
	{
		get => _isWorking;
		protected set => this.Notifier.SetProperty(ref _isWorking, value);
	}
	public string Status
	{
		get => _status;
		protected set => this.Notifier.SetProperty(ref _status, value);
	}
	public float PercentComplete
	{
		get => _percentComplete;
		protected set => this.Notifier.SetProperty(ref _percentComplete, value);
	}
	public string MessageLog
	{
		get => _messageLog;
		protected set => this.Notifier.SetProperty(ref _messageLog, value);
	}
	public string LastMessage
	{
		get => _lastMessage;
		protected set => this.Notifier.SetProperty(ref _lastMessage, value);
	}
	private string? _databasePath;
	public string? DatabasePath
	{
		get => _databasePath;
		set
		{
			if (this.Notifier.SetProperty(ref _databasePath, value))
			{
				// Existence is rechecked on every change; a null path counts as missing.
				DatabaseExists = value is not null
					&& File.Exists(value);
				ResetStatus();
				OnPropertyChanged();
			}
		}
	}
	public bool DatabaseExists
	{
		get => _databaseExists;
		protected set
		{
			if (this.Notifier.SetProperty(ref _databaseExists, value))
				OnPropertyChanged();
		}
	}
}
