namespace OblaRo.Plugins;

// The extension's two owned folders: one holding output the app passes around by absolute
// path (reports), one for multi-file conversions the app only handles as folders (exports,
// each named for the record it converts). Both resolve under the plugin's own folder and
// exist once resolved: the app-wide reports and exports folders are never granted to a plugin.
public interface IPluginOutputFolders
{
    /// <summary>
    /// The folder returned already exists and lies under the plugin's own folder, never the
    /// app-wide reports or exports folders.
    /// </summary>
    string GetFolder(ExtensionKind kind);
}
