using System.Reflection;
using OblaRo.Media;
using OblaRo.Properties;
using OblaRo.Services;
using static OblaRo.Properties.Resources;

namespace OblaRo.IO
{
    /// <summary>
    /// A single shared instance is registered under IPaths.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IPaths) })]
    public class Paths : ObservableObject, IPaths, IAppPaths, ISystemPaths
    {
        private string? _userStorageFolder;
        private string? _machineStorageFolder;
        private string? _installFolder;

        public Paths(IPathComparer comparer, IOblaRoContext oblaRoContext)
        {
            this.OblaRoContext = oblaRoContext;
            this.Comparer = comparer;

            this._installFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The storage folders start at the static defaults and can be replaced through the
            // setters, which raise change notifications. Only members built on the instance
            // properties follow such a change.
            this._userStorageFolder = DefaultUserStorageFolder;
            this._machineStorageFolder = DefaultMachineStorageFolder;
        }

        public string Prepare(string path, PathPrepareFlags options = PathPrepareFlags.None)
        {
            return OblaRoContext.FileManager.PreparePath(path, options);
        }

        public IFontInfo GetDefaultFont(FontVariant variant = FontVariant.Regular)
        {
            var isBold = variant.HasFlag(FontVariant.Bold);
            var isItalic = variant.HasFlag(FontVariant.Italic);

            // The files are Regular, Bold, It or BoldIt; for example Bold|Italic gives
            // "SourceSans3-BoldIt.ttf".
            string fontFilename = "SourceSans3-";
            if (!isBold && !isItalic)
            {
                fontFilename += "Regular";
            }
            else
            {
                if (isBold)
                {
                    fontFilename += "Bold";
                }

                if (isItalic)
                {
                    fontFilename += "It";
                }
            }

            var fontPath = Path.Combine(AssetsFolder, "Fonts", fontFilename + ".ttf");
            return new FontInfo(FontFamily.SourceSans, variant, fontPath);
        }

        public IFontInfo GetSansCondensedFont(FontVariant variant = FontVariant.Regular)
        {
            var isBold = variant.HasFlag(FontVariant.Bold);
            var isItalic = variant.HasFlag(FontVariant.Italic);

            string fontFilename = "ARIALN";
            if (isBold)
            {
                fontFilename += "B";
            }

            if (isItalic)
            {
                fontFilename += "I";
            }

            var fontPath = Path.Combine(AssetsFolder, "Fonts", fontFilename + ".ttf");
            return new FontInfo(FontFamily.ArialNarrow, variant, fontPath);
        }

        protected IOblaRoContext OblaRoContext { get; }
        public IPathComparer Comparer { get; }

        #region Default paths can be used when app is uninitialized and during startup init

        /// <summary>
        /// Gets the default location of the application log folder.
        /// </summary>
        /// <returns></returns>
        public static string DefaultLogFolder
        {
            // Built on the static default, so LogFolder and Log ignore any later change to
            // UserStorageFolder.
            get => Path.Combine(DefaultUserStorageFolder, Resources.Path_LogFolderName);
        }

        /// <summary>
        /// Gets the default location of the folder.
        /// </summary>
        /// <value>The default folder.</value>
        public static string DefaultUserStorageFolder
        {
            // ApplicationData can roam with the profile, LocalApplicationData stays on this
            // machine for this user, and CommonApplicationData is shared by all users.
            get => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Resources.Path_StorageFolderPath,
                Globals.AppName);
        }

        /// <summary>
        /// Gets the default application folder for caches that shouldn't roam with a user profile.
        /// </summary>
        /// <value>The default folder.</value>
        public static string DefaultLocalStorageFolder
        {
            get => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Resources.Path_StorageFolderPath,
                Globals.AppName);
        }

        /// <summary>
        /// Gets the default location of the user interface settings file.
        /// </summary>
        /// <returns>The default user interface settings file.</returns>
        public static string DefaultUserInterfaceFile
        {
            get => Path.Combine(DefaultUserStorageFolder, "user-interface.json");
        }

        public static string DefaultDesktopFolder
        {
            get => Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

        /// <summary>
        /// Gets the default location of the folder.
        /// </summary>
        /// <value>The default folder.</value>
        public static string DefaultMachineStorageFolder
        {
            get => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Resources.Path_StorageFolderPath,
                Globals.AppName);
        }

        #endregion Default paths can be used when app is uninitialized and during startup init

        public string MachineStorageFolder
        {
            get => _machineStorageFolder;
            set => Notifier.SetProperty(ref _machineStorageFolder, value);
        }

        public string UserStorageFolder
        {
            get => _userStorageFolder;
            set => Notifier.SetProperty(ref _userStorageFolder, value);
        }

        public string InstallFolder
        {
            get => _installFolder;
            set => Notifier.SetProperty(ref _installFolder, value);
        }

        /// <summary>
        /// Gets an absolute path to the user's preferred location to store their cases.
        /// </summary>
        /// <returns>The default case folder location.</returns>
        public string DefaultCaseFolderLocation
        {
            get
            {
                // Order matters: the first recent case whose folder still exists wins. If none
                // exists, or the list is empty, the desktop is used.
                foreach (var fullPath in OblaRoContext.AppSettings.General.RecentCasePaths)
                {
                    if (!string.IsNullOrWhiteSpace(fullPath))
                    {
                        var lastFolder = Path.GetDirectoryName(fullPath)!;
                        if (Directory.Exists(lastFolder))
                        {
                            return lastFolder;
                        }
                    }
                }

                return OblaRoContext.Paths.DesktopFolder;
            }
        }

        /// <summary>
        /// Gets an absolute path to the EULA file location.
        /// </summary>
        /// <returns>Absolute path to the EULA file location.</returns>
        public string Eula
        {
            get => System.IO.Path.Combine(InstallFolder, Path_ResourcesFolderName, Path_EulaFilename);
        }

        /// <summary>
        /// Gets the absolute path of the desktop folder.
        /// </summary>
        /// <returns>Absolute path.</returns>
        public string DesktopFolder
        {
            get => DefaultDesktopFolder;
        }

        /// <summary>
        /// Gets an absolute generic temp folder.
        /// This might not be clean or safe to assume that this folder will exist if not re-created.
        /// </summary>
        /// <returns>Absolute path.</returns>
        public string TempFolder
        {
            get
            {
                var tempFolderRoot = OblaRoContext.AppSettings.General.TempFolderPath;
                // An unusable configured folder falls back to the system temp path. Only the root
                // is ensured; the returned subfolder is not created here.
                if (!OblaRoContext.FileManager.IsFolderValidOrCreateable(tempFolderRoot))
                {
                    tempFolderRoot = System.IO.Path.GetTempPath();
                }

                OblaRoContext.FileManager.EnsureFolder(tempFolderRoot);
                return System.IO.Path.Combine(tempFolderRoot, Path_TempFolderName);
            }
        }

        /// <summary>
        /// Gets the assets folder path to use.
        /// </summary>
        public string AssetsFolder
        {
            get => System.IO.Path.Combine(InstallFolder, "Assets");
        }

        /// <summary>
        /// Gets the folder of a bundled library under the install folder's "Libraries" folder, where
        /// the program searches for libraries.
        /// </summary>
        public string GetLibraryPath(string name) => System.IO.Path.Combine(InstallFolder, "Libraries", name);

        /// <summary>
        /// Gets an absolute path to the updates cache folder.
        /// </summary>
        /// <returns>The updates cache folder.</returns>
        public string UpdatesFolder
        {
            get => Path.Combine(UserStorageFolder, "Updates");
        }

        /// <summary>
        /// Gets a path string to the transcript cache folder.
        /// </summary>
        public string ProSyncWorkFolder
        {
            // Always under the non-roaming local default, unaffected by UserStorageFolder.
            get => Path.Combine(DefaultLocalStorageFolder, "ProSync");
        }

        /// <summary>
        /// Gets a path string to the sharing cache folder.
        /// </summary>
        public string ShowcaseCacheFolder
        {
            get => Path.Combine(UserStorageFolder, "Showcase");
        }

        /// <summary>
        /// Gets an absolute path to the plugins cache folder.
        /// <para>
        /// This is NOT where plugins are installed, but is where they can use a safe place
        /// persist settings, and possibly passively download data.
        /// </para>
        /// </summary>
        public string PluginsFolder
        {
            get => Path.Combine(UserStorageFolder, "Extensions");
        }

        /// <summary>
        /// Gets an absolute path to the plugin exports folder.
        /// </summary>
        public string PluginExportsFolder
        {
            get => Path.Combine(PluginsFolder, "Exports");
        }

        /// <summary>
        /// Gets an absolute located to folder where static resources can be found.
        /// </summary>
        /// <returns>Absolute path to location.</returns>
        public string ResourcesFolder
        {
            get => Path.Combine(InstallFolder, Path_ResourcesFolderName);
        }

        /// <summary>
        /// Gets the default path of the file that contains the user-level
        /// application's settings.
        /// </summary>
        /// <value>The default settings user.</value>
        public string DefaultSettingsUser
        {
            get => Path.Combine(UserStorageFolder, Path_DefaultSettingsFilename);
        }

        /// <summary>
        /// Gets the default path of the file that contains the machine-level
        /// application's settings.
        /// </summary>
        /// <value>The default settings machine.</value>
        public string DefaultSettingsMachine
        {
            get => Path.Combine(MachineStorageFolder, Path_DefaultSettingsFilename);
        }

        /// <summary>
        /// Gets an absolute path of the app's schema folder.
        /// </summary>
        /// <returns>The schema folder.</returns>
        public string SchemaFolder
        {
            get => Path.Combine(InstallFolder, Path_DatabaseSchemaFolderName);
        }

        /// <summary>
        /// Gets an absolute path of the case template file.
        /// </summary>
        /// <returns>The case template file.</returns>
        public string CaseTemplateFile
        {
            get => Path.Combine(SchemaFolder, Resources.Database_SchemaFilenameWithoutExtension + ".sqlite");
        }

        /// <summary>
        /// Gets the default local settings path of the user-specific
        /// OblaRoPro-specific settings.
        /// </summary>
        /// <returns>The local settings.</returns>
        public string LocalSettings
        {
            get => Path.Combine(UserStorageFolder, Path_SettingsFilename);
        }

        /// <summary>
        /// Gets an absolute path to where persistent shortcut targets can be found.
        /// </summary>
        public string UserWorkspaceFolder
        {
            get => Path.Combine(UserStorageFolder, Path_WorkspaceFolderName);
        }

        /// <summary>
        /// Gets the absolute path to the shortcut targets workspace file,
        /// which contains the persistent shortcut targets.
        /// </summary>
        public string UserWorkspace
        {
            get => Path.Combine(UserWorkspaceFolder, Resources.Workspace_Filename_User);
        }

        /// <summary>
        /// Gets the absolute path to the log file.
        /// </summary>
        public string Log
        {
            get => Path.Combine(DefaultLogFolder, Path_LogFilename);
        }

        /// <summary>
        /// Gets the absolute path to the log folder.
        /// </summary>
        public string LogFolder
        {
            get => DefaultLogFolder;
        }

        /// <summary>
        /// Gets an absolute path to where app-specific resources, specifically the shortcut targets
        /// workspace file can be found.
        /// </summary>
        public string AppWorkspaceFolder
        {
            get => Path.Combine(InstallFolder, Path_WorkspaceFolderName);
        }
    }
}
