/*
 * Keeps the list of user-saved workspaces found in the user workspace folder and the name of the
 * current workspace, raising events when either changes. Loading and saving are left to
 * subclasses. RefreshCustomWorkspaces scans the folder on a worker thread and publishes the result
 * through Custom, which replaces the list only when its contents really differ.
 */
using System.IO;
using System.Web;

using OblaRo.Commands;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;

namespace OblaRo.Services;

public abstract class WorkspaceManager : ServiceBase, IWorkspaceManager
{
	public WorkspaceManager(Lazy<ICommandManager> commandManager, Lazy<IOblaRoContext> oblaRoContext)
		: base(oblaRoContext)
	{
		_commandManager = commandManager;
	}

	public abstract Task<bool> TryLoadWorkspace(string path, CancellationToken token = default);
	public abstract Task<bool> TrySaveWorkspace(string path, CancellationToken token = default);

	public async Task RefreshCustomWorkspaces()
	{
		IReadOnlyArray<Workspace> workspaces;
		try
		{
			// Any failure during the scan is logged and the previous list is kept. Resuming on the
			// caller's context means Custom raises its notifications there.
			workspaces = await Task.Run(EnumerateCustomWorkspaces).ConfigureAwait(true);
		}
		catch (Exception ex)
		{
			Log.Handle(ex, LogAspect.Workspace);
			return;
		}
		Custom = workspaces;
	}

	private IReadOnlyArray<Workspace> EnumerateCustomWorkspaces()
	{
		var workspaces = new List<Workspace>();

		var workspacesFolder = OblaRoContext.Paths.UserWorkspaceFolder;
		OblaRoContext.FileManager.EnsureFolder(workspacesFolder);
		var dirInfo = new DirectoryInfo(workspacesFolder);
		var skipFilename = Properties.Resources.Workspace_Filename_User;
		foreach (var fileInfo in dirInfo.EnumerateFiles())
		{
			// Only .ocws files count, and the user's own workspace file is left out. The display
			// name is the URL-decoded file name without its extension.
			if (fileInfo.Name.EndsWith(".ocws") && fileInfo.Name != skipFilename)
			{
				var name = HttpUtility.UrlDecode(Path.GetFileNameWithoutExtension(fileInfo.Name));
				workspaces.Add(new Workspace(fileInfo.FullName, name, WorkspacePresetKind.None));
			}
		}

		return workspaces.AsReadOnlyArray();
	}


	protected ICommandManager CommandManager => _commandManager.Value;

	public IReadOnlyArray<Workspace> Custom
	{
		get => _custom;
		private set
		{
			// A null list or the same instance is ignored outright.
			if (value is null || value == _custom) { return; }
			var isListChanged = false;
			// The field starts null, so the first list always counts as changed. A later list with
			// the same count and equivalent items is not stored and raises no change event, though
			// Custom is still announced.
			if (_custom?.Count != value.Count || !value.IsSequenceEquivalent(_custom, false))
			{
				isListChanged = true;
				Notifier.SetProperty(ref _custom, value);
				Notifier.RaiseEvent(CustomWorkspacesChanged, EventArgs.Empty, this);
			}
			if (isListChanged)
			{
				OnPropertyChanged(nameof(HasCustomWorkspaces));
			}
			OnPropertyChanged(nameof(Custom));
		}
	}

	public string Current { get => _current; protected set { if (Notifier.SetProperty(ref _current, value)) OnWorkspaceChanged(); } }

	public bool HasCustomWorkspaces => Custom?.Count > 0;

	public event EventHandler? CustomWorkspacesChanged;
	public event EventHandler? WorkspaceChanged;

	protected virtual void OnWorkspaceChanged() => Notifier.RaiseEvent(WorkspaceChanged, EventArgs.Empty, this);

	private readonly Lazy<ICommandManager> _commandManager;
	private IReadOnlyArray<Workspace> _custom = null!;
	private string _current = string.Empty;
}
