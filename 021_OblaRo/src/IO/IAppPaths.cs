/*
 * Application paths. They give the default and condensed sans fonts for a font variant, and the
 * locations of the Eula, logs, assets, libraries, updates, plugins, resources, default and local
 * settings, schemas, case template, workspaces, install folder, storage folders and sync work
 * folder.
 */
using OblaRo.IO.Import;
using OblaRo.Media;

namespace OblaRo.IO
{
	public interface IAppPaths
	{
		/// <summary>
		/// variant defaults to FontVariant.Unknown in both font lookups.
		/// </summary>
		IFontInfo GetDefaultFont(FontVariant variant = FontVariant.Unknown);
		IFontInfo GetSansCondensedFont(FontVariant variant = FontVariant.Unknown);
		string Eula { get; }
		string Log { get; }
		string LogFolder { get; }
		string AssetsFolder { get; }
		string GetLibraryPath(string name);
		string UpdatesFolder { get; }
		string ShowcaseCacheFolder { get; }
		string PluginsFolder { get; }
		string PluginExportsFolder { get; }
		string ResourcesFolder { get; }
		string DefaultSettingsUser { get; }
		string DefaultSettingsMachine { get; }
		string SchemaFolder { get; }
		string CaseTemplateFile { get; }
		string LocalSettings { get; }
		string UserWorkspaceFolder { get; }
		string AppWorkspaceFolder { get; }
		string InstallFolder { get; }
		string UserWorkspace { get; }
		string DefaultCaseFolderLocation { get; }
		string UserStorageFolder { get; }
		string MachineStorageFolder { get; }
		string ProSyncWorkFolder { get; }
	}
}
