using OblaRo.Data;
using OblaRo.Dto.Settings;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Services;
using Autofac;
using OblaRo.Messaging;

namespace OblaRo.Settings
{
    /// <summary>
    /// Contains the settings for the application that are available for modification by the user.
    /// </summary>
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(IAppSettings))]
    public abstract class AppSettings : SettingsBase<AppSettings>, IAppSettings
    {
        /// <summary>
        /// Initializes a new instance of <see cref="AppSettings"/> with the specified <paramref name="serializer"/>
        /// and <paramref name="oblaRoContext"/>.
        /// </summary>
        /// <param name="serializer">A <see cref="ISettingsSerializer"/> object.</param>
        /// <param name="oblaRoContext">A <see cref="IOblaRoContext"/> object.</param>
        public AppSettings(ISettingsSerializer serializer, IOblaRoContext oblaRoContext)
        {
            Serializer = serializer;
            OblaRoContext = oblaRoContext;
        }

        /// <inheritdoc />
        IAppSettings ICanClone<IAppSettings>.Clone(bool deepCopy)
        {
            // Forwards to the inherited Clone so that callers holding only the interface get the
            // same copy behaviour as callers holding the class.
            return Clone(deepCopy);
        }

        /// <inheritdoc />
        IAppSettings IAppSettings.CloneEmpty()
        {
            return CloneEmpty();
        }

        /// <summary>
        /// An empty instance of the same type on the same serializer and context: settings are made with both, and
        /// have no constructor without them.
        /// </summary>
        public override AppSettings? CloneEmpty()
            => (AppSettings?)Activator.CreateInstance(GetType(), Serializer, OblaRoContext);

        /// <summary>
        /// Gets the <see cref="AudiovisualSettings"/> object for the application.
        /// </summary>
        public AudiovisualSettings Audiovisuals { get; } = new AudiovisualSettings();

        /// <summary>
        /// Gets the <see cref="DatabaseSettings"/> object for the application.
        /// </summary>
        public DatabaseSettings Database { get; } = new DatabaseSettings();

        /// <summary>
        /// Gets the <see cref="DesignationSettings"/> object for the application.
        /// </summary>
        public DesignationSettings Designations { get; } = new DesignationSettings();

        /// <summary>
        /// Gets the <see cref="DiagnosticSettings"/> object for the application.
        /// </summary>
        public DiagnosticSettings Diagnostics { get; } = new DiagnosticSettings();

        /// <summary>
        /// Gets the <see cref="ExportSettings"/> object for the application.
        /// </summary>
        public ExportSettings Export { get; } = new ExportSettings();

        /// <summary>
        /// Gets the <see cref="ImportSettings"/> object for the application.
        /// </summary>
        public ImportSettings Import { get; } = new ImportSettings();

        /// <summary>
        /// Gets the <see cref="LicenseSettings"/> object for the application.
        /// </summary>
        public LicenseSettings Licensing { get; } = new LicenseSettings();

        /// <summary>
        /// Gets the <see cref="MediaBarSettings"/> object for the application.
        /// </summary>
        public MediaBarSettings MediaBar { get; } = new MediaBarSettings();

        /// <summary>
        /// Gets the <see cref="PresentationSettings"/> object for the application.
        /// </summary>
        public PresentationSettings Presentation { get; } = new PresentationSettings();

        /// <summary>
        /// Gets the <see cref="PrintSettings"/> object for the application.
        /// </summary>
        public PrintSettings Printing { get; } = new PrintSettings();

        /// <summary>
        /// Gets the <see cref="RegistrationSettings"/> object for the application.
        /// </summary>
        public RegistrationSettings MediaRegistration { get; } = new RegistrationSettings();

        /// <summary>
        /// Gets the <see cref="ReportSettings"/> object for the application.
        /// </summary>
        public ReportSettings Reporting { get; } = new ReportSettings();

        /// <summary>
        /// Gets the <see cref="FileBrowserSettings"/> object for the application.
        /// </summary>
        public FileBrowserSettings FileBrowser { get; } = new FileBrowserSettings();

        /// <summary>
        /// Gets the <see cref="ImageStamperSettings"/> object for the application.
        /// </summary>
        public ImageStamperSettings ImageStamper { get; } = new ImageStamperSettings();

        /// <summary>
        /// Gets the <see cref="ProSyncSettings"/> object for the application.
        /// </summary>
        public ProSyncSettings ProSync { get; } = new ProSyncSettings();

        /// <summary>
        /// Gets the <see cref="ShowcaseSettings"/> object for the application.
        /// </summary>
        public ShowcaseSettings Showcase { get; } = new ShowcaseSettings();

        /// <summary>
        /// Gets the <see cref="GeneralSettings"/> object for the application.
        /// </summary>
        public GeneralSettings General { get; } = new GeneralSettings();

        /// <summary>
        /// Gets the <see cref="UpdaterSettings"/> object for the application.
        /// </summary>
        public UpdaterSettings Updater { get; } = new UpdaterSettings();

        /// <summary>
        /// Gets the <see cref="UserInterfaceSettings"/> object for the application.
        /// </summary>
        public UserInterfaceSettings UserInterface { get; } = new UserInterfaceSettings();

        /// <summary>
        /// Loads the default settings.
        /// </summary>
        public async Task LoadDefaults()
        {
            // Order sets precedence. Built-in defaults come first, then SKU defaults, then the
            // machine default file, then the user default file. Each later step overwrites the
            // earlier ones, so user defaults win over machine defaults. A missing file is skipped,
            // not treated as an error.
            SetDefaults();
            Globals.SetSkuDefaults(this);

            if (File.Exists(OblaRoContext.Paths.DefaultSettingsMachine))
            {
                await Load(OblaRoContext.Paths.DefaultSettingsMachine);
            }

            if (File.Exists(OblaRoContext.Paths.DefaultSettingsUser))
            {
                await Load(OblaRoContext.Paths.DefaultSettingsUser);
            }
        }

        /// <inheritdoc />
        public override void SetDefaults()
        {
            // Every group is reset here. A new settings group has to be added here and in CopyTo,
            // or it keeps stale values across resets and copies.
            Audiovisuals.SetDefaults();
            Database.SetDefaults();
            Designations.SetDefaults();
            Diagnostics.SetDefaults();
            Export.SetDefaults();
            Import.SetDefaults();
            Licensing.SetDefaults();
            MediaBar.SetDefaults();
            Presentation.SetDefaults();
            Printing.SetDefaults();
            MediaRegistration.SetDefaults();
            Reporting.SetDefaults();
            FileBrowser.SetDefaults();
            ImageStamper.SetDefaults();
            ProSync.SetDefaults();
            Showcase.SetDefaults();
            General.SetDefaults();
            Updater.SetDefaults();
            UserInterface.SetDefaults();
        }

        /// <inheritdoc />
        public sealed override void CopyTo(AppSettings destination, bool deepCopy = false)
        {
            // Sealed so that typed copies always go through the virtual IAppSettings overload. An
            // override of that overload then covers both entry points.
            CopyTo(destination as IAppSettings, deepCopy);
        }

        /// <inheritdoc />
        public virtual void CopyTo(IAppSettings destination, bool deepCopy = false)
        {
            // The group properties are get-only. Each group is therefore copied into the
            // destination's existing group instance rather than replaced. The deepCopy flag is
            // passed on unchanged.
            Audiovisuals.CopyTo(destination.Audiovisuals, deepCopy);
            Database.CopyTo(destination.Database, deepCopy);
            Designations.CopyTo(destination.Designations, deepCopy);
            Diagnostics.CopyTo(destination.Diagnostics, deepCopy);
            Export.CopyTo(destination.Export, deepCopy);
            Import.CopyTo(destination.Import, deepCopy);
            Licensing.CopyTo(destination.Licensing, deepCopy);
            MediaBar.CopyTo(destination.MediaBar, deepCopy);
            Presentation.CopyTo(destination.Presentation, deepCopy);
            Printing.CopyTo(destination.Printing, deepCopy);
            MediaRegistration.CopyTo(destination.MediaRegistration, deepCopy);
            Reporting.CopyTo(destination.Reporting, deepCopy);
            FileBrowser.CopyTo(destination.FileBrowser, deepCopy);
            ImageStamper.CopyTo(destination.ImageStamper, deepCopy);
            ProSync.CopyTo(destination.ProSync, deepCopy);
            Showcase.CopyTo(destination.Showcase, deepCopy);
            General.CopyTo(destination.General, deepCopy);
            Updater.CopyTo(destination.Updater, deepCopy);
            UserInterface.CopyTo(destination.UserInterface, deepCopy);
        }

        /// <inheritdoc />
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            // Anything that is not an AppSettings, including null, is never equivalent.
            var o = other as AppSettings;

            if (o == null)
            {
                return false;
            }

            // Only these eight groups are compared. Differences in the other groups, such as
            // Export, Import or Printing, do not make two instances non-equivalent.
            if (!o.Diagnostics.IsEquivalent(Diagnostics)) return false;
            if (!o.Database.IsEquivalent(Database)) return false;
            if (!o.Presentation.IsEquivalent(Presentation)) return false;
            if (!o.ProSync.IsEquivalent(ProSync)) return false;
            if (!o.General.IsEquivalent(General)) return false;
            if (!o.Updater.IsEquivalent(Updater)) return false;
            if (!o.Showcase.IsEquivalent(Showcase)) return false;
            if (!o.UserInterface.IsEquivalent(UserInterface)) return false;

            return true;
        }

        /// <summary>
        /// Loads the user settings.
        /// </summary>
        public async Task Load()
        {
            // Defaults load first, then the local settings file, then the file named in
            // General.SettingsFilePath. That path is read after the local file has loaded, so the
            // local file can set it. The file it names overrides everything before it.
            await LoadDefaults();
            await Load(FileManager.Paths.LocalSettings);

            if (General.SettingsFilePath != null)
            {
                await Load(General.SettingsFilePath);
            }
        }

        /// <summary>
        /// Loads the settings from the specified path.
        /// </summary>
        /// <param name="path">The path from which to read the settings.</param>
        public async Task Load(string path)
        {
            // Only cancellation is swallowed here. Other exceptions raised outside the inner try,
            // such as from the Globals assignments, reach the caller.
            try
            {
                await Task.Run(() =>
                {
                    // A missing file is not an error. Loading is skipped, but the Globals below
                    // are still refreshed from the current values.
                    if (FileManager.IsFile(path))
                    {
                        try
                        {
                            // A file that cannot be read or parsed is logged as a warning and not
                            // rethrown, so one bad file does not stop the remaining loads.
                            XmlUtil.Load<AppSettingsDto>(path).CopyTo(this);
                        }
                        catch (Exception e)
                        {
                            Log.Warning("Failed to load settings.", LogAspect.Settings, e.ToString());
                        }
                    }

                    // The static Globals mirror the in-memory settings after every load, including
                    // when no file was read.
                    Globals.UIScale = UserInterface.UIScale;
                    Globals.IsFullKeyboardNavigationEnabled = UserInterface.IsFullKeyboardNavigationEnabled;
                    Globals.ShowOnlineHelpLinks = UserInterface.ShowOnlineHelpLinks;
                    Globals.SupportSiteUrlSetting = UserInterface.SupportSiteUrl;
                    Globals.ShowFeedbackOptions = Diagnostics.ShowFeedbackOptions;
                });
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Saves the settings.
        /// </summary>
        public async Task Save()
        {
            // The local file is written first, then the file named in General.SettingsFilePath.
            // The notification is sent only after both writes return. An exception other than
            // cancellation skips it.
            await Save(FileManager.Paths.LocalSettings);

            if (General.SettingsFilePath != null)
            {
                await Save(General.SettingsFilePath);
            }

            OblaRoContext.AppMessenger.Notify("Settings saved.");
        }

        /// <summary>
        /// Saves the settings to the specified path.
        /// </summary>
        /// <param name="path">The path to which settings should be saved.</param>
        public async Task Save(string path)
        {
            // didSave becomes true only when the background write completes. A cancelled write is
            // logged as a warning. Any other exception leaves this method without logging.
            var didSave = false;

            try
            {
                await Task.Run(() =>
                {
                    // The DTO is built on the worker thread from this instance's current values,
                    // so changes made while the save runs may or may not be included.
                    var dto = new AppSettingsDto(this);
                    XmlUtil.Save(dto, path, FileManager);
                });
                didSave = true;
            }
            catch (OperationCanceledException)
            {
            }

            if (didSave)
            {
                Log.Info("Saved settings to '" + path + "'.", LogAspect.Settings);
            }
            else
            {
                Log.Warning("Could not save settings to '" + path + "'.", LogAspect.Settings);
            }
        }

        /// <inheritdoc />
        protected override void FillSerializableFields(IDataFields fields)
        {
            // Base fields are registered before the fields of this type.
            base.FillSerializableFields(fields);

            fields.ForType<AppSettings>()
                .Add("Audiovisuals", r => r.Audiovisuals)
                .Add("Database", r => r.Database)
                .Add("Designations", r => r.Designations)
                ;
        }

        /// <summary>
        /// Gets the <see cref="IOblaRoContext"/> associated with the current instance.
        /// </summary>
        protected IOblaRoContext OblaRoContext { get; }

        /// <summary>
        /// Gets the <see cref="IFileManager"/> associated with the current instance.
        /// </summary>
        protected IFileManager FileManager => OblaRoContext.FileManager;

        /// <summary>
        /// Gets the <see cref="ISettingsSerializer"/> associated with the current instance.
        /// </summary>
        public ISettingsSerializer Serializer { get; }
    }
}
