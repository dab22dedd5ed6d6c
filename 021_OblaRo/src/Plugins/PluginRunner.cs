using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OblaRo.Plugins
{

  /// <summary>
  /// An installed plugin: its folder, manifest, state and last error.
  /// </summary>
  public sealed class InstalledPlugin {

    public InstalledPlugin(string folder, PluginManifest manifest) {
      Folder = folder;
      Manifest = manifest;
    }

    /// <summary>Absolute path of the plugin's own folder.</summary>
    public string Folder { get; }

    public PluginManifest Manifest { get; }

    public PluginState State { get; internal set; }

    /// <summary>Last load/run error.</summary>
    public string? Error { get; internal set; }

    /// <summary>Consecutive events that ended in an uncaught exception.</summary>
    public int ConsecutiveFailures { get; internal set; }

    /// <summary>Manifest id or, when the manifest has none, the folder name.</summary>
    public string Id => Manifest.Id ?? Path.GetFileName(Folder);

    /// <summary>
    /// Falls back to Id, which itself falls back to the folder name, so Name is never null while
    /// the folder is set.
    /// </summary>
    public string Name => Manifest.Name ?? Id;

    /// <summary>
    /// Combines against Manifest.Main as given; the package check compares Main with '/' separators
    /// but this path uses it unchanged.
    /// </summary>
    public string MainScriptPath => Path.Combine(Folder, Manifest.Main);
    public string LocalLibraryFolder => Path.Combine(Folder, "lib");

    /// <summary>
    /// Only the Enabled state runs; every other state, including the default, does not.
    /// </summary>
    public bool CanRun => State == PluginState.Enabled;

    /// <summary>
    /// A plugin's bundled libraries (<c>&lt;plugin&gt;/lib/*.js</c>) — paths of every
    /// script file in its local library folder, sorted by file name ignoring
    /// case; empty when there is no such folder.
    /// </summary>
    public IReadOnlyList<string> LocalLibraryPaths
      => Directory.Exists(LocalLibraryFolder)
          ? Directory.EnumerateFiles(LocalLibraryFolder, "*.js")
              .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
              .ToArray()
          : [];

  }

  /// <summary>
  /// Outcome of running a script in a plugin's engine on demand, with the
  /// console lines it wrote.
  /// </summary>
  public sealed record PluginRunResult(bool Success, string? Output, IReadOnlyList<string> ConsoleLines);

}
