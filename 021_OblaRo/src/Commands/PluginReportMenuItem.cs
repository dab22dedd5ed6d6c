using OblaRo.Models;
using OblaRo.Plugins;
using System;
using System.Collections.Generic;

namespace OblaRo.Commands;

/// <summary>
/// One entry in a run-report menu: an installed plugin together with the
/// report it offers.
/// </summary>
public sealed class PluginReportMenuItem
{
    public PluginReportMenuItem(InstalledPlugin plugin, PluginReportContribution report, IReadOnlyList<IRecord>? selection = null)
    {
        // Plugin and Report are stored as given; DisplayName reads them on every access, so a
        // later name change shows up in the menu.
        Plugin = plugin;
        Report = report;
        // A null selection becomes an empty array, so readers of Selection never need a null
        // check.
        Selection = selection ?? Array.Empty<IRecord>();
    }

    /// <summary>The plugin that offers this report.</summary>
    public InstalledPlugin Plugin { get; }

    /// <summary>The report this entry runs.</summary>
    public PluginReportContribution Report { get; }

    /// <summary>The selection chosen with this menu item (empty for cross-cutting reports).</summary>
    public IReadOnlyList<IRecord> Selection { get; }

    /// <summary>
	/// The name shown in the menu. The report's own name is preferred,
	/// then the report's id, falling back to the plugin's name.
	/// </summary>
    public string DisplayName => Report.Name ?? Report.Id ?? Plugin.Name;
}
