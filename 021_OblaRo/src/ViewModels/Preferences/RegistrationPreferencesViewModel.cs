/*
 * Lets the user edit which file extensions count as image, video, audio and 3D model files, along
 * with the temporary folder and settings file paths, and writes them back into the application
 * settings. Reload copies the current settings into string properties, joining each extension list
 * with spaces, and the Default handlers do the same from the defaults for one group. Validate and
 * SaveChanges split those strings back into lists. IsDirty runs the same conversion on a clone of
 * the settings, so its comparison sees exactly what a save would write. The six fields are the
 * class's own state and are shared by all of these steps.
 */
namespace OblaRo.ViewModels.Preferences;

using global::OblaRo.Collections;
using global::OblaRo.Extensions;
using global::OblaRo.IO;
using global::OblaRo.Settings;

using System.IO;

/// <summary>
/// Registered as a singleton for IRegistrationPreferencesViewModel, so one instance, with its
/// edited strings, is handed out for that interface.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IRegistrationPreferencesViewModel) })]
public sealed class RegistrationPreferencesViewModel : PreferencesSettingsViewModelBase, IRegistrationPreferencesViewModel
{
    // The extension fields hold text as edited, space-joined on load; only Validate,
    // SaveChangesInternal and IsDirty parse them back into lists.
    private string _videoFileExtensions;
    private string _audioFileExtensions;
    private string _imageFileExtensions;
    private string _modelFileExtensions;
    private string _tempFolderPath;
    private string _settingsFilePath;

    public RegistrationPreferencesViewModel(IPreferencesViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Files";
    }

    public async Task HandleFileExtensionsDefaultClick()
    {
        // Only the four extension strings are reset from the defaults; the paths and any other
        // edits stay as they are.
        var defaults = await GetDefaults();
        var settings = defaults.MediaRegistration;

        ImageFileExtensions = settings.ImageFileExtensions.Join(" ");
        VideoFileExtensions = settings.VideoFileExtensions.Join(" ");
        AudioFileExtensions = settings.AudioFileExtensions.Join(" ");
        ModelFileExtensions = settings.ModelFileExtensions.Join(" ");
    }

    public async Task HandleTempFolderDefaultClick()
    {
        var defaults = await GetDefaults();

        TempFolderPath = defaults.General.TempFolderPath;
    }

    // Resets both paths in turn; each handler awaits its own GetDefaults call, so the defaults are
    // fetched twice.
    public async Task HandleStorageLocationsDefaultClick()
    {
        await HandleTempFolderDefaultClick();
        await HandleSettingsFilePathDefaultClick();
    }

    public async Task HandleSettingsFilePathDefaultClick()
    {
        var defaults = await GetDefaults();

        SettingsFilePath = defaults.General.SettingsFilePath;
    }

    // Overwrites every edited value from ViewModelContext.AppSettings, discarding unsaved edits;
    // the copying runs inside TaskHelper.InvokeAndReturnAsTask, and that task is returned.
    public override Task Reload(bool reloadCaseSettings)
    {
        return TaskHelper.InvokeAndReturnAsTask(() =>
        {
            var settings = ViewModelContext.AppSettings.MediaRegistration;

            ImageFileExtensions = settings.ImageFileExtensions.Join(" ");
            VideoFileExtensions = settings.VideoFileExtensions.Join(" ");
            AudioFileExtensions = settings.AudioFileExtensions.Join(" ");
            ModelFileExtensions = settings.ModelFileExtensions.Join(" ");

            var appSettings = ViewModelContext.AppSettings;

            TempFolderPath = appSettings.General.TempFolderPath;
            SettingsFilePath = appSettings.General.SettingsFilePath;
        });
    }

    public override bool Validate()
    {
        // Null text falls back to an empty list, so an unset field fails validation just like text
        // that splits into nothing.
        var imageExtensions = _imageFileExtensions?.SplitAndStrip() ?? ReadOnlyArray<string>.Empty;
        var videoExtensions = _videoFileExtensions?.SplitAndStrip() ?? ReadOnlyArray<string>.Empty;
        var audioExtensions = _audioFileExtensions?.SplitAndStrip() ?? ReadOnlyArray<string>.Empty;
        var modelExtensions = _modelFileExtensions?.SplitAndStrip() ?? ReadOnlyArray<string>.Empty;

        // One empty category makes the whole page invalid; the two paths are not checked here.
        if (videoExtensions?.Count == 0
            || audioExtensions?.Count == 0
            || imageExtensions?.Count == 0
            || modelExtensions?.Count == 0)
        {
            return false;
        }

        return true;
    }

    public override Task SaveChanges()
    {
        return SaveChangesInternal(ViewModelContext.AppSettings);
    }

    // Writes into whatever settings object it is given, so SaveChanges can aim it at the live
    // settings and IsDirty at a clone.
    private Task SaveChangesInternal(IAppSettings settings)
    {
        // Each category becomes a read-only list, and null text gives an empty list instead of
        // null.
        settings.MediaRegistration.VideoFileExtensions = VideoFileExtensions?.SplitAndStrip().ToReadOnly() ?? ReadOnlyArray<string>.Empty;
        settings.MediaRegistration.AudioFileExtensions = AudioFileExtensions?.SplitAndStrip().ToReadOnly() ?? ReadOnlyArray<string>.Empty;
        settings.MediaRegistration.ImageFileExtensions = ImageFileExtensions?.SplitAndStrip().ToReadOnly() ?? ReadOnlyArray<string>.Empty;
        settings.MediaRegistration.ModelFileExtensions = ModelFileExtensions?.SplitAndStrip().ToReadOnly() ?? ReadOnlyArray<string>.Empty;
        // The temp path is copied as it stands, null and whitespace included, with no folder
        // check.
        settings.General.TempFolderPath = TempFolderPath;

        // For D:\Data\settings.xml on Windows the folder is D:\Data; a null path yields a null
        // folder, which is passed on as it is.
        var folder = Path.GetDirectoryName(SettingsFilePath);

        if (ViewModelContext.FileManager.IsFolderValidOrCreateable(folder))
        {
            settings.General.SettingsFilePath = SettingsFilePath;
        }
        else
        {
            // When the folder check fails, the stored settings path becomes null rather than
            // keeping the typed value.
            settings.General.SettingsFilePath = null;
        }

        return Task.CompletedTask;
    }

    public override async Task<bool> IsDirty()
    {
        // The baselines are read before the clone is built and changed.
        var originalRegistrationSettings = AppSettings.MediaRegistration;
        var originalTempPath = AppSettings.General.TempFolderPath;
        var originalPreferencesFilePath = AppSettings.General.SettingsFilePath;

        var currentAppSettings = ViewModelContext.AppSettings.Clone(true);

        // Applying the same conversion as SaveChanges means a settings path whose folder fails the
        // check appears here as null, exactly as it would be saved.
        await SaveChangesInternal(currentAppSettings);

        var currentRegistrationSettings = currentAppSettings.MediaRegistration;

        var registrationSettingsAreEquivalent = originalRegistrationSettings.IsEquivalent(currentRegistrationSettings);
        // When the original path is set, the comparison ignores case, so C:\Temp against c:\temp
        // is not dirty. When it is null, the result is true only if the new path is also null.
        var tempPathAreEquivalent = originalTempPath?.Equals(currentAppSettings.General.TempFolderPath, StringComparison.OrdinalIgnoreCase) ?? currentAppSettings.General.TempFolderPath?.Equals(originalTempPath) ?? true;
        var preferencesFileAreEquivalent = originalPreferencesFilePath?.Equals(currentAppSettings.General.SettingsFilePath, StringComparison.OrdinalIgnoreCase) ?? currentAppSettings.General.SettingsFilePath?.Equals(originalPreferencesFilePath) ?? true;

        // A difference in any one of the three parts marks the page dirty.
        if (!registrationSettingsAreEquivalent
            || !tempPathAreEquivalent
            || !preferencesFileAreEquivalent)
        {
            return true;
        }

        return false;
    }

    public override IEnumerable<PreferencesSearchEntry> GetSearchEntries()
    {
        // Six entries, one per setting; the first four share the files.file-types group and the
        // last two share files.storage-locations.
        return new List<PreferencesSearchEntry>()
        {
            CreateSearchEntry(
                "registration.image-file-ext",
                "Image file extensions",
                "files.file-types",
                "Configure supported image file extensions",
                "image images file extensions registration import"),
            CreateSearchEntry(
                "registration.video-file-ext",
                "Video file extensions",
                "files.file-types",
                "Configure supported video file extensions",
                "video videos file extensions registration import"),
            CreateSearchEntry(
                "registration.audio-file-ext",
                "Audio file extensions",
                "files.file-types",
                "Configure supported audio file extensions",
                "audio file extensions registration import"),
            CreateSearchEntry(
                "registration.3d-models-file-ext",
                "3D Model file extensions",
                "files.file-types",
                "Configure supported 3D model file extensions",
                "3D model models file extensions registration import"),
            CreateSearchEntry(
                "registration.temp-folder",
                "Temporary files folder",
                "files.storage-locations",
                "Configure the path to the folder used for temporary files",
                "temporary temp file files folder path directory"),
            CreateSearchEntry(
                "registration.preferences-file",
                "Settings file location",
                "files.storage-locations",
                "Configure the path to a particular settings file",
                "preferences settings file xml path directory"),
        };
    }

    public string ImageFileExtensions
    {
        get => _imageFileExtensions;
        set => Notifier.SetProperty(ref _imageFileExtensions, value);
    }

    public string AudioFileExtensions
    {
        get => _audioFileExtensions;
        set => Notifier.SetProperty(ref _audioFileExtensions, value);
    }

    public string VideoFileExtensions
    {
        get => _videoFileExtensions;
        set => Notifier.SetProperty(ref _videoFileExtensions, value);
    }

    public string ModelFileExtensions
    {
        get => _modelFileExtensions;
        set => Notifier.SetProperty(ref _modelFileExtensions, value);
    }

    public string TempFolderPath
    {
        get => _tempFolderPath;
        set
        {
            // Any value is stored, null (the Default) and an emptied box included. Whenever
            // SetProperty returns false, neither HasTempFolderPath nor TempFolderPath is announced.
            if (!Notifier.SetProperty(ref _tempFolderPath, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasTempFolderPath));
            OnPropertyChanged(nameof(TempFolderPath));
        }
    }

    public string SettingsFilePath
    {
        get => _settingsFilePath;
        set
        {
            if (!Notifier.SetProperty(ref _settingsFilePath, value))
            {
                return;
            }

            // HasSettingsFilePath is derived from this value, so it is announced whenever the path
            // actually changes.
            OnPropertyChanged(nameof(HasSettingsFilePath));
            OnPropertyChanged(nameof(SettingsFilePath));
        }
    }

    // Whitespace-only text counts as no path here, even though the setter stores it.
    public bool HasTempFolderPath => !string.IsNullOrWhiteSpace(TempFolderPath);

    // Applies the same whitespace rule as HasTempFolderPath.
    public bool HasSettingsFilePath => !string.IsNullOrWhiteSpace(SettingsFilePath);

    // The system temporary folder for the current user, as returned by Path.GetTempPath.
    public string DefaultTempFolderPath => Path.GetTempPath();

    // Read from OblaRoContext.Paths.LocalSettings each time it is requested.
    public string DefaultSettingsFilePath => OblaRoContext.Paths.LocalSettings;
}
