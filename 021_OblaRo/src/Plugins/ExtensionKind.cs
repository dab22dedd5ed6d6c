namespace OblaRo.Plugins;

// Which output folder to resolve through IPluginOutputFolders.
public enum ExtensionKind
{
    /// <summary>
    /// Report resolves the folder for output passed around by absolute path; Export resolves the
    /// per-record conversion folders.
    /// </summary>
    Report,
    Export,
}
