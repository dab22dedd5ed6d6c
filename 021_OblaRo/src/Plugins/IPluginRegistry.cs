using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Plugins;

/// <summary>
/// Installed extensions and their lifecycle: discovery, enable state, blocklist, install and
/// uninstall, and report runs.
/// </summary>
public interface IPluginRegistry
{
    /// <summary>
    /// Only as current as the last Refresh.
    /// </summary>
    IReadOnlyList<InstalledPlugin> Plugins { get; }

    /// <summary>
    /// Fires when Refresh rereads the plugins folder, changed or not. The settings page listens
    /// so its view reflects a reinstall or a deleted folder without a restart.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>Rereads the plugins folder. Call once at startup.</summary>
    void Refresh();

    /// <summary>
    /// Reads the plugins folder only if it has not been read yet.
    /// </summary>
    void EnsureRefreshed();

    /// <summary>
    /// Turning an extension on or off by the user; the crash-driven AutoDisabled state is set by
    /// the app instead.
    /// </summary>
    void SetEnabled(InstalledPlugin plugin, bool enabled);

    /// <summary>
    /// Swaps in the blocklist from an update manifest.
    /// </summary>
    void ApplyBlocklist(PluginBlocklist blocklist);

    /// <summary>Why this extension is blocked, or null when it is not.</summary>
    string? GetBlockReason(PluginManifest manifest);

    /// <summary>
    /// Unpacks a plugin archive (or an unpacked folder) into the plugins folder.
    /// The returned record's manifest is what now sits on disk.
    /// </summary>
    InstalledPlugin InstallPackage(string packagePath);

    /// <summary>
    /// Deletes the folder and forgets the extension's decisions. Returns false when the folder
    /// could not be deleted right then.
    /// </summary>
    bool Uninstall(InstalledPlugin plugin);

    /// <summary>
    /// Runs one extension's report. contextJson, when given, is handed to the extension as its
    /// run context.
    /// </summary>
    Task<PluginRunResult> RunReport(InstalledPlugin plugin, PluginReportContribution report, string settingsJson,
                                    Action<double, string>? progress = null, Action<PluginConsoleLevel, string>? consoleSink = null,
                                    CancellationToken token = default, string? contextJson = null);
}
