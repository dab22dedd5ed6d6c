using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;

namespace OblaRo.Plugins
{
	/// <summary>
	/// The set of extensions in the user's plugin folder. It scans the folder on startup and on change,
	/// applies the blocklist, and runs an extension's report or export.
	///
	/// A run is bounded by <see cref="RunTimeout"/>. An extension that errors three times in a row is
	/// disabled.
	/// </summary>
	[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IPluginRegistry) })]
	public class PluginRegistry : IPluginRegistry, IDisposable
	{
		/// <summary>A run that takes longer than this is cancelled.</summary>
		public static readonly TimeSpan RunTimeout = TimeSpan.FromMinutes(5);

		/// <summary>Consecutive failed runs before an extension is disabled.</summary>
		private const int AutoDisableAfterFailures = 3;

		private readonly IPluginHost _host;
		private readonly IPaths _paths;
		private readonly IFileManager _fileManager;
		private readonly Lazy<IPluginBlocklistProvider> _blocklistProvider;
		private readonly object _lock = new object();
		private IReadOnlyList<InstalledPlugin> _plugins = Array.Empty<InstalledPlugin>();
		private PluginBlocklist _blocklist = PluginBlocklist.Empty;
		private bool _blocklistInitialized;
		private FileSystemWatcher? _watcher;
		private Timer? _watchDebounceTimer;
		private bool _hasRefreshed;
		private bool _isDisposed;

		/// <summary>
		/// Whether the registry keeps an authoring kit (from <see cref="PluginAuthoringKit"/>) in the
		/// plugin folder next to the installed extensions, and writes its status and run logs there.
		/// </summary>
		public bool KeepsAuthoringKit { get; init; } = true;

		/// <summary>Creates the registry over the app's plugin folder.</summary>
		public PluginRegistry(
			IPluginHost host,
			IPaths paths,
			IFileManager fileManager,
			Lazy<IPluginBlocklistProvider> blocklistProvider)
		{
			_host = host;
			_paths = paths;
			_fileManager = fileManager;
			_blocklistProvider = blocklistProvider;
		}

		/// <inheritdoc />
		public IReadOnlyList<InstalledPlugin> Plugins => _plugins;

		/// <inheritdoc />
		public event EventHandler? Changed;

		/// <inheritdoc />
		public void Refresh()
		{
			var cachedBlocklistNeedsFetch = false;
			IReadOnlyList<InstalledPlugin> scanned;

			lock (_lock)
			{
				// A timer callback can land after Dispose; a disposed registry neither scans nor
				// recreates the watcher.
				if (_isDisposed)
					return;
				//	The authoring kit goes in before the first scan.
				if (KeepsAuthoringKit && !_hasRefreshed)
				{
					_fileManager.EnsureFolder(_paths.PluginsFolder);
					PluginAuthoringKit.EnsureCurrent(_paths.PluginsFolder);
				}

				// The cached blocklist is loaded only once per registry; later refreshes keep
				// whatever ApplyBlocklist last set.
				if (!_blocklistInitialized)
				{
					_blocklistInitialized = true;
					_blocklist = TryLoadCachedBlocklist() ?? PluginBlocklist.Empty;
					cachedBlocklistNeedsFetch = true;
				}

				var previous = _plugins;
				_plugins = scanned = Scan(previous);
				_hasRefreshed = true;
				EnsureWatcher();
			}

			// Status writing and the Changed event run outside the lock, so a handler that calls
			// back into the registry cannot deadlock on it.
			if (KeepsAuthoringKit)
				PluginAuthoringKit.WriteStatus(_paths.PluginsFolder, scanned);
			Changed?.Invoke(this, EventArgs.Empty);

			//	The first scan uses the cached blocklist, then fetches the latest one once in the
			//	background and applies it.
			if (cachedBlocklistNeedsFetch)
				_ = Task.Run(async () =>
				{
					// The fetch runs once, after the first scan, so a slow or failing network
					// never delays the menu; a null result keeps the cached list.
					var latest = await _blocklistProvider.Value.FetchLatest();
					if (latest != null && !_isDisposed)
						ApplyBlocklist(latest);
				}).HandleFaulted();
		}

		private PluginBlocklist? TryLoadCachedBlocklist()
		{
			try
			{
				// A corrupt or unreadable cache is logged and treated as no cache, so startup
				// still scans with the empty blocklist.
				return _blocklistProvider.Value.LoadCached();
			}
			catch (Exception ex)
			{
				Log.Handle(ex, LogAspect.Plugin);
				return null;
			}
		}

		/// <inheritdoc />
		public void EnsureRefreshed()
		{
			// The flag is read without the lock, so two first callers may both refresh; Refresh is
			// safe to repeat.
			if (!_hasRefreshed)
				Refresh();
		}

		/// <inheritdoc />
		public void ApplyBlocklist(PluginBlocklist blocklist)
		{
			lock (_lock)
			{
				_blocklist = blocklist;
			}
			// A blocklist change only takes effect through a rescan, which moves enabled plugins
			// to Blocked.
			Refresh();
		}

		/// <inheritdoc />
		public string? GetBlockReason(PluginManifest manifest)
		{
			return _blocklist.GetBlockReason(manifest.Id, manifest.Version);
		}

		/// <inheritdoc />
		public InstalledPlugin InstallPackage(string packagePath)
		{
			//	The plugin folder may not exist yet.
			_fileManager.EnsureFolder(_paths.PluginsFolder);
			var destination = PluginPackage.Install(packagePath, _paths.PluginsFolder);
			Refresh();
			var folderName = Path.GetFileName(destination);
			// Returns null when the installed folder fails to load under a matching id, despite
			// the non-nullable return type.
			return _plugins.FirstOrDefault(p => string.Equals(p.Id, folderName, StringComparison.OrdinalIgnoreCase));
		}

		/// <inheritdoc />
		/// <remarks>
		/// Removes only a folder directly inside the plugin folder, other than the exports folder.
		/// Returns whether the plugin was removed.
		/// </remarks>
		public bool Uninstall(InstalledPlugin plugin)
		{
			var root = Path.GetFullPath(_paths.PluginsFolder);
			var folder = Path.GetFullPath(plugin.Folder);

			// Only a direct child of the plugin root qualifies, so a plugin whose Folder points
			// elsewhere, or at the root itself, is never deleted.
			var inRoot = string.Equals(Path.GetDirectoryName(folder), root, StringComparison.OrdinalIgnoreCase);
			var isExports = string.Equals(folder, Path.GetFullPath(_paths.PluginExportsFolder),
				StringComparison.OrdinalIgnoreCase);
			if (!inRoot || isExports || !Directory.Exists(folder))
				return false;

			Directory.Delete(folder, recursive: true);
			Refresh();
			return true;
		}

		/// <inheritdoc />
		public void SetEnabled(InstalledPlugin plugin, bool enabled)
		{
			// Invalid and Blocked come from the scan, not the user, so toggling cannot override
			// them.
			if (plugin.State is PluginState.Invalid or PluginState.Blocked)
				return;
			plugin.State = enabled ? PluginState.Enabled : PluginState.Disabled;
			// Re-enabling clears the failure count, so an auto-disabled extension gets three fresh
			// attempts.
			if (enabled)
				plugin.ConsecutiveFailures = 0;
			Changed?.Invoke(this, EventArgs.Empty);
		}

		/// <inheritdoc />
		public async Task<PluginRunResult> RunReport(
			InstalledPlugin plugin,
			PluginReportContribution report,
			string settingsJson,
			Action<double, string>? progress = null,
			Action<PluginConsoleLevel, string>? consoleSink = null,
			CancellationToken token = default,
			string? contextJson = null)
		{
			if (!plugin.CanRun)
				return new PluginRunResult(false, $"Extension '{plugin.Name}' is {plugin.State}.", Array.Empty<string>());

			var consoleLines = new List<string>();
			//	The run log gets every console line, with warnings and errors marked by their level.
			var loggedLines = new List<string>();
			var spec = new PluginSessionSpec
			{
				Permissions = plugin.Manifest.PermissionSet,
				EvaluationTimeout = RunTimeout,
				CancellationToken = token,
				ProgressSink = progress,
				Kind = plugin.Manifest.ExtensionKind,
			};

			// The session work runs on a pool thread with no token, so cancellation reaches it
			// only through the session spec; the await always returns an evaluation.
			var runResult = await Task.Run(() =>
			{
				using var session = _host.CreateSession((level, text) =>
				{
					// The console callback may come from the session's thread while another line
					// is being added; both lists are guarded together.
					lock (consoleLines)
					{
						consoleLines.Add(text);
						loggedLines.Add(level is PluginConsoleLevel.Warning or PluginConsoleLevel.Error
							? $"[{level.ToString().ToLowerInvariant()}] {text}"
							: text);
					}
					consoleSink?.Invoke(level, text);
				}, spec);

				//	The extension's libraries are evaluated first, in order, before the main script.
				foreach (var libraryPath in plugin.LocalLibraryPaths)
				{
					var libraryResult = session.Evaluate(File.ReadAllText(libraryPath));
					if (libraryResult.IsError)
						return libraryResult with
						{
							//	Names the library the error came from.
							Output = $"lib/{Path.GetFileName(libraryPath)}: {libraryResult.Output}",
						};
				}

				var source = File.ReadAllText(plugin.MainScriptPath);
				var load = session.Evaluate(source);
				if (load.IsError)
					return load;

				return session.InvokeEntry(report.Entry, settingsJson, contextJson);
			}, CancellationToken.None);

			// Counting happens before the run log is written, so a failure to write the log still
			// leaves the failure counted.
			RecordOutcome(plugin, report, runResult);

			if (KeepsAuthoringKit)
			{
				PluginAuthoringKit.WriteRunLog(_paths.PluginsFolder, Path.GetFileName(plugin.Folder),
					"a menu (the installed extension)", !runResult.IsError, runResult.Output,
					loggedLines, runResult.Elapsed);
			}

			return new PluginRunResult(!runResult.IsError, runResult.Output, consoleLines);
		}

		private void RecordOutcome(InstalledPlugin plugin, PluginReportContribution report, PluginEvaluation result)
		{
			if (!result.IsError)
			{
				plugin.ConsecutiveFailures = 0;
				return;
			}

			Log.Message($"Extension '{plugin.Id}' report '{report.Id}' failed: {result.Output}", "Plugins", LogLevel.Error, LogAspect.Plugin);
			plugin.ConsecutiveFailures++;
			// With a limit of 3: failures one and two only log; the third disables and raises
			// Changed so the menu updates.
			if (plugin.ConsecutiveFailures >= AutoDisableAfterFailures)
			{
				plugin.State = PluginState.AutoDisabled;
				plugin.Error = $"Disabled after {plugin.ConsecutiveFailures} consecutive failures. Last error: {result.Output}";
				Changed?.Invoke(this, EventArgs.Empty);
			}
		}

		private IReadOnlyList<InstalledPlugin> Scan(IReadOnlyList<InstalledPlugin> previous)
		{
			var root = _paths.PluginsFolder;
			_fileManager.EnsureFolder(root);

			var found = new List<InstalledPlugin>();
			//	Alphabetical, so the extensions menu is stable across runs.
			foreach (var folder in Directory.EnumerateDirectories(root).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
			{
				//	The authoring kit's own folders are not extensions.
				if (PluginAuthoringKit.IsReservedFolder(Path.GetFileName(folder)))
					continue;
				var plugin = Load(folder);
				// Only a plugin that loaded cleanly can be blocked; an Invalid plugin keeps its
				// load error.
				if (plugin.State == PluginState.Enabled)
				{
					var blockReason = _blocklist.GetBlockReason(plugin.Manifest.Id, plugin.Manifest.Version);
					if (blockReason != null)
					{
						plugin.State = PluginState.Blocked;
						plugin.Error = blockReason;
						found.Add(plugin);
						continue;
					}
				}
				//	Keep the user's own disabled/auto-disabled state across a rescan, for the same plugin
				//	id and version.
				var old = previous.FirstOrDefault(p => p.Id == plugin.Id && p.State is PluginState.Disabled or PluginState.AutoDisabled);
				// A new version clears the user's disable, since the old state was about a
				// different build.
				if (old != null && plugin.State == PluginState.Enabled && old.Manifest.Version == plugin.Manifest.Version)
				{
					plugin.State = old.State;
					plugin.Error = old.Error;
				}
				found.Add(plugin);
			}
			return found;
		}

		private static InstalledPlugin Load(string pluginFolder)
		{
			var manifestPath = Path.Combine(pluginFolder, "manifest.json");
			if (!File.Exists(manifestPath))
				return Invalid(pluginFolder, new PluginManifest(), "manifest.json not found.");

			var manifest = PluginManifest.TryParse(File.ReadAllText(manifestPath), out var parseError);
			if (manifest is null)
				return Invalid(pluginFolder, new PluginManifest(), "manifest.json is not valid JSON: " + parseError);

			var problems = manifest.Validate();
			if (problems.Count > 0)
				return Invalid(pluginFolder, manifest, string.Join(" ", problems));

			if (!File.Exists(Path.Combine(pluginFolder, manifest.Main)))
				return Invalid(pluginFolder, manifest, $"Main script '{manifest.Main}' not found.");

			//	minAppVersion is a plain dotted version; refuse a plugin that needs a newer app.
			if (System.Version.TryParse(manifest.MinAppVersion, out var minVersion))
			{
				if (Globals.Version < minVersion)
					return Invalid(pluginFolder, manifest, $"Requires OblaRo {manifest.MinAppVersion} or later (this is {Globals.Version.ToString(3)}).");
			}

			return new InstalledPlugin(pluginFolder, manifest);
		}

		private static InstalledPlugin Invalid(string folder, PluginManifest manifest, string error)
		{
			return new InstalledPlugin(folder, manifest) { State = PluginState.Invalid, Error = error };
		}

		/// <summary>Watches the plugin folder, so an extension copied in (or removed) shows up without a restart.</summary>
		/// <remarks>Called from <see cref="Refresh"/>'s lock.</remarks>
		private void EnsureWatcher()
		{
			// Created once; later refreshes reuse it. If creation failed it is retried on the next
			// refresh.
			if (_watcher != null)
				return;

			try
			{
				_watcher = new FileSystemWatcher(_paths.PluginsFolder)
				{
					IncludeSubdirectories = true,
					NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
				};
				_watcher.Changed += HandleWatcherEvent;
				_watcher.Created += HandleWatcherEvent;
				_watcher.Deleted += HandleWatcherEvent;
				_watcher.Renamed += HandleWatcherEvent;
				_watcher.EnableRaisingEvents = true;
			}
			catch (Exception ex)
			{
				Log.Handle(ex, LogAspect.Plugin);
				_watcher = null;
			}
		}

		private void HandleWatcherEvent(object sender, FileSystemEventArgs e)
		{
			//	Changes in the authoring kit's own folders are the registry's own writes.
			if (PluginAuthoringKit.IsInReservedFolder(_paths.PluginsFolder, e.FullPath))
				return;

			lock (_lock)
			{
				if (_isDisposed)
					return;

				//	One rescan after a short quiet period covers a whole batch of changes.
				_watchDebounceTimer?.Dispose();
				_watchDebounceTimer = new Timer(_ => Refresh(),
					null, WatchDebounce, Timeout.InfiniteTimeSpan);
			}
		}

		/// <summary>How long the folder must be quiet before a detected change rescans.</summary>
		private static readonly TimeSpan WatchDebounce = TimeSpan.FromMilliseconds(500);

		/// <inheritdoc />
		public void Dispose()
		{
			lock (_lock)
			{
				// A pending debounce timer is disposed here; a callback already running still sees
				// the flag and returns.
				_isDisposed = true;
				_watchDebounceTimer?.Dispose();
				_watcher?.Dispose();
				_watcher = null;
			}
		}
	}
}
