/*
 * Queries a web service for released builds, keeps those matching the running platform, sku and
 * version range, and tags each one against the installed version. The check state and Current
 * drive the release-notes properties that a view binds to. BeginUpdate downloads the chosen
 * package into the updates folder if it is not already there and asks the user to confirm. It then
 * writes a JSON config and starts an elevated copy of the updater taken from the install folder.
 * Virtual hooks let subclasses change network detection, download URIs, post-download handling,
 * install commands and compatibility rules.
 */
using System.Diagnostics;
using System.IO;

using OblaRo.Commands;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.IO;
using OblaRo.Net;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Services;

/// <summary>
/// Registered as a singleton, so Current and the check state are shared by every consumer of
/// IUpdatesService.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IUpdatesService))]
public class UpdatesService : ServiceBase, IUpdatesService
{
	/// <summary>
	/// Used only for the release-notes properties. Only Checking and Completed are ever set, so it
	/// never returns to NotStarted once a check has run.
	/// </summary>
	private enum CheckState
	{
		NotStarted,
		Checking,
		Completed,
	}

	public UpdatesService(Func<IAppUpdateConfirmViewModel> confirmModel, Lazy<IOblaRoContext> oblaRoContext)
		: base(oblaRoContext)
	{
		_confirmModel = confirmModel;
	}

	public async Task<IReadOnlyArray<AppUpdate>> CheckForUpdates(string? releaseTrack = null)
	{
		// State goes to Checking before the work and to Completed in finally, so a failed or
		// cancelled check also ends the loading state.
		SetCheckState(CheckState.Checking);
		try
		{
			// Resuming on the caller's context means the notifications raised in finally happen
			// there.
			return await CheckForUpdatesCore(releaseTrack).ConfigureAwait(true);
		}
		finally
		{
			SetCheckState(CheckState.Completed);
		}
	}

	private async Task<IReadOnlyArray<AppUpdate>> CheckForUpdatesCore(string? releaseTrack)
	{
		// With the online-updates feature off or no network, an empty list is returned and Current
		// is left as it was.
		if (!Globals.HasFeature(Feature.Updates_Online))
		{
			return ReadOnlyArray<AppUpdate>.Empty;
		}
		if (!IsNetworkConnected())
		{
			return ReadOnlyArray<AppUpdate>.Empty;
		}
		if (releaseTrack is null)
		{
			releaseTrack = Constants.ReleaseTrackDefault;
		}

		// The lower-cased release track fills the resource's URI template, which is rebased onto
		// the web service address. The tick-count query value keeps caches from serving an older
		// list.
		var uri = Web.WebServiceAddress.Rebase(string.Format(Properties.Resources.App_UpdatesUri, releaseTrack.ToLowerInvariant()));
		var cacheBuster = $"?dc={DateTime.Now.Ticks}";
		var resource = $"{uri}{cacheBuster}";

		var destinationPath = Path.GetTempFileName();
		await OblaRoContext.FileManager.DownloadFile(resource, destinationPath, 10).ConfigureAwait(false);

		var serializer = new JsonSerializer();

		var contents = File.ReadAllText(destinationPath);
		var updates = serializer.DeserializeObject<AppUpdates>(contents);
		if (updates is null)
		{
			return ReadOnlyArray<AppUpdate>.Empty;
		}

		var availableUpdates = FilterUpdates(updates);
		if (availableUpdates.Count == 0)
		{
			return availableUpdates;
		}

		// FilterUpdates sorts by descending version, so index 0 is the newest compatible release.
		availableUpdates[0].IsLatest = true;

		var suppressed = OblaRoContext.AppSettings.Updater.SuppressedUpdateVersions.ReadOnly;
		var currentVersion = OblaRoContext.Version;
		AppUpdate? installed = null;
		// Each release is compared with the running version. For example, with 2.1.0 running,
		// 2.3.0 is an upgrade, 2.0.5 a downgrade and 2.1.0 installed. Suppression is flagged
		// independently of that comparison.
		foreach (var update in availableUpdates)
		{
			var updateVersion = new Version(update.Version);
			if (updateVersion > currentVersion)
			{
				update.IsUpgrade = true;
			}
			else if (updateVersion < currentVersion)
			{
				update.IsDowngrade = true;
			}
			else if (updateVersion == currentVersion)
			{
				update.IsInstalled = true;
				installed = update;
			}
			if (suppressed.Contains(update.Version))
			{
				update.IsSuppressed = true;
			}
		}

		// Current prefers the installed release, then the highest downgrade (the first one in the
		// descending list), then the newest release overall.
		Current = installed ?? availableUpdates.FirstOrDefault(u => u.IsDowngrade) ?? availableUpdates.FirstOrDefault();

		return availableUpdates;
	}

	public virtual async Task BeginUpdate(AppUpdate update, bool keepExistingDownloads, IExecutionStatus status)
	{
		if (!Globals.HasFeature(Feature.Updates_Online)) { return; }
		var folder = OblaRoContext.Paths.UpdatesFolder;
		// Unless existing downloads are kept, the whole updates folder is deleted, which also
		// removes an earlier package and forces a fresh download.
		if (!keepExistingDownloads && OblaRoContext.FileManager.IsFolder(folder))
		{
			Directory.Delete(folder, true);
		}
		OblaRoContext.FileManager.EnsureFolder(folder);

		// Choosing a version to install lifts any earlier suppression of that version.
		if (OblaRoContext.AppSettings.Updater.SuppressedUpdateVersions.ReadOnly.Contains(update.Version))
		{
			OblaRoContext.AppSettings.Updater.SuppressedUpdateVersions.Remove(update.Version);
		}

		var destinationPath = Path.Combine(OblaRoContext.Paths.UpdatesFolder, update.Filename);
		// The file name comes from the release list, and Path.Combine would accept a rooted or
		// parent-relative name. So the result must resolve inside the updates folder before
		// anything is written there.
		if (!IsInsideFolder(OblaRoContext.Paths.UpdatesFolder, destinationPath))
		{
			throw new DownloadException("The update could not be downloaded because its file name is not valid.");
		}
		// A file that is already present skips both the download and the confirmation dialog and
		// goes straight to writing the config and launching.
		if (!File.Exists(destinationPath))
		{
			if (!IsNetworkConnected())
			{
				throw new DownloadException("The update could not be downloaded because this computer is not connected to a network.");
			}
			var resource = GetDownloadUri(update.Filename);
			{
				var cacheBuster = $"?dc={DateTime.Now.Ticks}";
				resource += cacheBuster;
			}
			status.Message = "Downloading update...";
			await OblaRoContext.FileManager.DownloadFile(resource, destinationPath, 30 * 60, status).ConfigureAwait(false);

			// A subclass may move or transform the downloaded file. The returned full path
			// replaces update.Filename, so the config written below carries that path rather than
			// the bare file name.
			destinationPath = OnDownloadComplete(destinationPath);
			update.Filename = destinationPath;

			status.Message = "";
			var confirm = _confirmModel();
			confirm.AppUpdate = update;
			var result = await confirm.ShowDialog().ConfigureAwait(false);
			// Any answer other than Yes ends with OperationCanceledException. The downloaded file
			// stays in the folder, so a later attempt that keeps downloads skips both download and
			// dialog.
			if (result is not DialogResult.Yes)
			{
				throw new OperationCanceledException();
			}
		}

		// The config is rewritten on every attempt, and its path is the updater's only argument.
		var jsonPath = Path.Combine(folder, "oblaro-update.json");
		WriteConfig(jsonPath, update);
		RunUpdater(jsonPath);
	}

	protected virtual void WriteConfig(string path, AppUpdate update)
	{
		var updateInfo = new AppUpdateConfig
		{
			OriginalVersion = OblaRoContext.Version.ToString(),
			InstallPath = OblaRoContext.Paths.InstallFolder,
			PreInstallCommand = GetPreInstallCommand(update),
			PostInstallCommand = GetPostInstallCommand(update),
			Update = update,
		};
		var serializer = new JsonSerializer();
		var contents = serializer.Serialize(updateInfo);
		if (File.Exists(path))
		{
			File.Delete(path);
		}

		File.WriteAllText(path, contents);
	}

	private static bool IsInsideFolder(string folder, string path)
	{
		// The root is made absolute and given a trailing separator, so a sibling such as Updates2
		// does not pass as inside Updates. An empty folder means the current directory, and case
		// is ignored.
		var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
		if (!Path.EndsInDirectorySeparator(root))
		{
			root += Path.DirectorySeparatorChar;
		}
		return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Null means no command; subclasses override these hooks to supply one.
	/// </summary>
	protected virtual string? GetPreInstallCommand(AppUpdate update)
	{
		return null;
	}

	protected virtual string? GetPostInstallCommand(AppUpdate update)
	{
		return null;
	}

	protected virtual string OnDownloadComplete(string appUpdatePath)
	{
		return appUpdatePath;
	}
	protected virtual bool IsNetworkConnected()
	{
		return NetworkHelper.IsNetworkConnected();
	}
	protected virtual void RunUpdater(string jsonPath)
	{
		var updatesFolder = OblaRoContext.Paths.UpdatesFolder;
		var updaterFilename = OblaRoContext.FileManager.PreparePath("OblaRo Updater", PathPrepareFlags.Executable);
		var updaterInstallPath = Path.Combine(OblaRoContext.Paths.InstallFolder, updaterFilename);
		// The updater is copied from the install folder into the updates folder and run from
		// there. Any existing copy is deleted first because File.Copy without overwrite throws
		// when the target exists.
		var updaterDestination = Path.Combine(updatesFolder, updaterFilename);
		if (File.Exists(updaterDestination))
		{
			File.Delete(updaterDestination);
		}
		File.Copy(updaterInstallPath, updaterDestination);
		// UseShellExecute is required for the runas verb, which asks the shell to start the
		// updater elevated.
		var info = new ProcessStartInfo
		{
			FileName = updaterDestination,
			Arguments = $"\"{jsonPath}\"",
			WorkingDirectory = updatesFolder,
			WindowStyle = ProcessWindowStyle.Normal,
			Verb = "runas",
			UseShellExecute = true
		};
		var proc = new Process
		{
			StartInfo = info
		};
		var success = proc.Start();
		if (!success)
		{
			throw new Exception("Failed to start update process: " + updaterDestination);
		}
	}

	protected IReadOnlyArray<AppUpdate> FilterUpdates(AppUpdates updates)
	{
		// Incompatible releases are dropped before sorting, so callers see only releases that pass
		// every check, newest first.
		return updates.Releases
			.Where(r => IsCompatible(r))
			.OrderByDescending(u => new Version(u.Version))
			.ToReadOnly();
	}


	protected virtual bool IsCompatible(AppUpdate update)
	{
		return IsCompatiblePlatform(update)
			&& IsCompatibleSku(update)
			&& IsCompatibleVersion(update);
	}

	protected bool IsCompatiblePlatform(AppUpdate update)
	{
		return Globals.Platform.Runtime.GetName(true).Equals(update.Platform, StringComparison.OrdinalIgnoreCase);
	}

	protected bool IsCompatibleSku(AppUpdate update)
	{
		// A release without a sku is treated as retail.
		var sku = update.Sku ?? "retail";
		return Globals.Sku.IsNameMatch(sku);
	}

	protected bool IsCompatibleVersion(AppUpdate update)
	{
		var currentVersion = OblaRoContext.Version;
		var minVer = update.MinVersion;
		// Both bounds are optional and inclusive. For example, with 3.0 running, a minimum of 3.0
		// or a maximum of 3.0 still passes.
		if (minVer is not null && new Version(minVer) > currentVersion)
		{
			return false;
		}

		var maxVer = update.MaxVersion;
		if (maxVer is not null && new Version(maxVer) < currentVersion)
		{
			return false;
		}

		return true;
	}

	protected virtual string GetDownloadUri(string filename)
	{
		var setupFolder = "setup";
		// The package URI is the rebased updates root, then a setup segment, then the release's
		// file name.
		return Path.Combine(Web.WebServiceAddress.Rebase(Properties.Resources.App_UpdatesRoot), setupFolder, filename);
	}

	public AppUpdate? Current
	{
		get => _current;
		set
		{
			// An unchanged value raises nothing. Otherwise HasCurrent and the release-notes
			// properties are announced along with Current.
			if (!Notifier.SetProperty(ref _current, value))
			{
				return;
			}
			OnPropertyChanged(nameof(HasCurrent));
			NotifyReleaseNotesStateChanged();
			OnPropertyChanged(nameof(Current));
		}
	}

	public bool HasCurrent => Current is not null;

	public bool IsLaunchCheckEnabled
		=> Globals.HasFeature(Feature.Updates_Online) && OblaRoContext.AppSettings.Updater.CheckForUpdatesAtLaunch;

	public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(Current?.ReleaseNotes);
	/// <summary>
	/// Notes count as loading while a check runs, and also before any check when a launch check is
	/// enabled. This way the view does not report them unavailable before that first check starts.
	/// </summary>
	public bool IsLoadingReleaseNotes => !HasReleaseNotes
		&& (_checkState is CheckState.Checking || _checkState is CheckState.NotStarted && IsLaunchCheckEnabled);
	public bool IsReleaseNotesUnavailable => !HasReleaseNotes && !IsLoadingReleaseNotes;
	private void SetCheckState(CheckState state)
	{
		if (_checkState == state) { return; }
		_checkState = state;
		NotifyReleaseNotesStateChanged();
	}
	private void NotifyReleaseNotesStateChanged()
	{
		OnPropertyChanged(nameof(HasReleaseNotes));
		OnPropertyChanged(nameof(IsLoadingReleaseNotes));
		OnPropertyChanged(nameof(IsReleaseNotesUnavailable));
	}

	private readonly Func<IAppUpdateConfirmViewModel> _confirmModel;
	private AppUpdate? _current;
	private CheckState _checkState;
}
