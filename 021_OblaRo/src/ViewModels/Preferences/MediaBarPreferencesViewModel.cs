/*
 * Backs the media bar preferences page. It keeps editable copies of several media bar settings
 * plus the registration setting AutoUpdateDocuments. Reload fills the properties from AppSettings,
 * and SaveChangesInternal writes them back. IsDirty reuses SaveChangesInternal on clones to detect
 * changes. The Default click handlers restore one group of values at a time from GetDefaults.
 * Property setters pass numbers through Constrain, so values from Reload, defaults or the view all
 * share the same bounds.
 */
using OblaRo.Extensions;
using OblaRo.ViewModels.Preferences;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Preferences;

[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IMediaBarPreferencesViewModel) })]
public sealed class MediaBarPreferencesViewModel : PreferencesSettingsViewModelBase, IMediaBarPreferencesViewModel
{

    public MediaBarPreferencesViewModel(IPreferencesViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Media Bar";
    }

    // Restores only this group's two properties. Nothing reaches AppSettings until SaveChanges
    // runs.
    public async Task HandleNavigationAndSearchDefaultClick()
    {
        var defaultSettings = (await GetDefaults()).MediaBar;
        IsTypeToSelectEnabled = defaultSettings.IsTypeToSelectEnabled;
        SearchMaxResultCount = defaultSettings.SearchMaxResultCount;
    }

    public async Task HandleMediaScriptsDefaultClick()
    {
        var defaultSettings = (await GetDefaults()).MediaBar;
        MediaScriptAutoAdvance = defaultSettings.MediaScriptAutoAdvanceDefault;
        // The default's TotalSeconds is narrowed to float and then widened back to double by the
        // property. The setter applies the 0 to 3600 bounds.
        MediaScriptWaitSeconds = (float)defaultSettings.MediaScriptWaitTimeDefault.TotalSeconds;
    }

    public async Task HandleNotebooksDefaultClick()
    {
        var defaultSettings = (await GetDefaults()).MediaBar;
        // The flag is true only when the default behavior is ScrollToManuallyAddedItems; every
        // other value gives false.
        ShowTargetNotebookAddsWhilePresenting = defaultSettings.AddToTargetNotebookBehavior == MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItems;
    }

    // This group spans two settings sections: AutoOptimizeSlowDocs comes from MediaBar and
    // AutoUpdateDocuments from MediaRegistration. No Default handler restores
    // MediaTreeNodeInitialBatchSize.
    public async Task HandleDocumentsDefaultClick()
    {
        var allSettings = await GetDefaults();
        var barSettings = allSettings.MediaBar;
      
        AutoOptimizeSlowDocs = barSettings.AutoOptimizeSlowDocs;
        AutoUpdateDocuments = allSettings.MediaRegistration.AutoUpdateDocuments;
    }

    public override Task Reload(bool reloadCaseSettings)
    {
        return TaskHelper.InvokeAndReturnAsTask(() =>
        {
            // Values go through the property setters, so a stored value outside the Constrain
            // bounds is adjusted on load. The page value can then differ from the stored one.
            var s = ViewModelContext.AppSettings.MediaBar;
            MediaTreeNodeInitialBatchSize = s.MediaTreeNodeInitialBatchSize;
            IsTypeToSelectEnabled = s.IsTypeToSelectEnabled;
            ShowTargetNotebookAddsWhilePresenting = s.AddToTargetNotebookBehavior == MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItems;
            MediaScriptWaitSeconds = s.MediaScriptWaitTimeDefault.TotalSeconds;
            MediaScriptAutoAdvance = s.MediaScriptAutoAdvanceDefault;
            SearchMaxResultCount = s.SearchMaxResultCount;
          
            AutoOptimizeSlowDocs = s.AutoOptimizeSlowDocs;
            AutoUpdateDocuments = ViewModelContext.AppSettings.MediaRegistration.AutoUpdateDocuments;
        });
    }

    public override bool Validate() => true;

    // Writes straight into the live AppSettings objects. Nothing in this class persists them
    // further.
    public override Task SaveChanges()
    {
        var barSettings = ViewModelContext.AppSettings.MediaBar;
        var regSettings = ViewModelContext.AppSettings.MediaRegistration;
        return SaveChangesInternal(barSettings, regSettings);
    }

    // SaveChanges and IsDirty share this method, so a new property must be written here to be both
    // saved and detected as a change.
    private Task SaveChangesInternal(MediaBarSettings settings, RegistrationSettings regSettings)
    {
        settings.MediaTreeNodeInitialBatchSize = MediaTreeNodeInitialBatchSize;
        settings.IsTypeToSelectEnabled = IsTypeToSelectEnabled;
        // One flag maps to two values: true stores ScrollToManuallyAddedItems and false stores
        // ScrollToManuallyAddedItemsIfNotPresenting. Reload reads every other stored value as false, so a
        // save replaces it with ScrollToManuallyAddedItemsIfNotPresenting.
        settings.AddToTargetNotebookBehavior = ShowTargetNotebookAddsWhilePresenting
            ? MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItems : MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItemsIfNotPresenting;
        // The seconds value is already within the 0 to 3600 bounds, so the stored TimeSpan stays
        // within one hour.
        settings.MediaScriptWaitTimeDefault = TimeSpan.FromSeconds(MediaScriptWaitSeconds);
        settings.MediaScriptAutoAdvanceDefault = MediaScriptAutoAdvance;
        settings.SearchMaxResultCount = SearchMaxResultCount;

        settings.AutoOptimizeSlowDocs = AutoOptimizeSlowDocs;
        regSettings.AutoUpdateDocuments = AutoUpdateDocuments;
        return Task.CompletedTask;
    }

    // Cloning comes first so that SaveChangesInternal writes into copies; applying it to the
    // originals would change the live settings just by checking.
    public override async Task<bool> IsDirty()
    {
        var originalBarSettings = ViewModelContext.AppSettings.MediaBar;
        var originalRegSettings = ViewModelContext.AppSettings.MediaRegistration;

        var currentBarSettings = originalBarSettings.Clone();
        var currentRegSettings = originalRegSettings.Clone();

        // Apply the current values to the clones
        await SaveChangesInternal(currentBarSettings, currentRegSettings);

        // Compare both
        bool barChanged = !originalBarSettings.IsEquivalent(currentBarSettings);
        bool regChanged = !originalRegSettings.IsEquivalent(currentRegSettings);

        return barChanged || regChanged;
    }

    // Returns a fixed set of seven entries. Several point at sections outside the media bar, such
    // as "files.pdf-documents" and "playback.media-scripts".
    public override IEnumerable<PreferencesSearchEntry> GetSearchEntries() =>
    [
        CreateSearchEntry("media.type-to-select", "Tree navigation by keyboard", "media-bar.search-and-navigation", "Allows you to navigate the tree with keys", "tree navigation keyboard type media bar"),
        CreateSearchEntry("media.search-result-max-count", "Maximum search results", "media-bar.search-and-navigation", "Configure the maximum amount of search results per query", "maximum max search result results"),
        CreateSearchEntry("media.auto-detect-pdf-changes", "Auto-detect changes to PDFs", "files.pdf-documents", "Informs you if changes were made to a PDF document in the case", "auto automatic pdf change pages page"),
        CreateSearchEntry("media.auto-optimize-slow-pdfs", "Auto-optimize slow PDFs", "files.pdf-documents", "Automatically optimizes PDFs that are slow to display", "auto automatic pdf optimize slow"),
        CreateSearchEntry("media.default-media-script-auto-advance-enabled", "Media script auto advance", "playback.media-scripts", "Whether new media scripts advance automatically", "media script auto advance default"),
        CreateSearchEntry("media.default-media-script-auto-advance-time", "Media script auto-advance time", "playback.media-scripts", "Configure the default wait time for auto advance in media scripts", "media script auto advance default wait time seconds"),
        CreateSearchEntry("media.show-manually-added-target-content", "Show manually added media in target notebook", "media-bar.notebooks", "Shows in the media bar content added to the target notebook manually", "notebook target manually added media bar"),
    ];

    public int MediaTreeNodeInitialBatchSize
    {
        get => _mediaTreeNodeInitialBatchSize;
        // Constrain bounds the value between 1 and 1,000,000,000 before SetProperty stores it and
        // raises the change notification.
        set => Notifier.SetProperty(ref _mediaTreeNodeInitialBatchSize, value.Constrain(1, 1_000_000_000));
    }

    public bool IsTypeToSelectEnabled
    {
        get => _isTypeToSelectEnabled;
        set => Notifier.SetProperty(ref _isTypeToSelectEnabled, value);
    }

    public bool ShowTargetNotebookAddsWhilePresenting
    {
        get => _showTargetNotebookAddsWhilePresenting;
        set => Notifier.SetProperty(ref _showTargetNotebookAddsWhilePresenting, value);
    }

    public double MediaScriptWaitSeconds
    {
        get => _mediaScriptWaitSeconds;
        // Bounded to 0 through 3600, so the wait time ranges from zero up to one hour.
        set => Notifier.SetProperty(ref _mediaScriptWaitSeconds, value.Constrain(0, 3600));
    }

    public bool MediaScriptAutoAdvance
    {
        get => _mediaScriptAutoAdvance;
        set => Notifier.SetProperty(ref _mediaScriptAutoAdvance, value);
    }

    public int SearchMaxResultCount
    {
        get => _searchMaxResultCount;
        // Same 1 to 1,000,000,000 bounds as the batch size, so at least one search result is
        // always allowed.
        set => Notifier.SetProperty(ref _searchMaxResultCount, value.Constrain(1, 1_000_000_000));
    }

    public bool AutoOptimizeSlowDocs
    {
        get => _autoOptimizeSlowDocs;
        set => Notifier.SetProperty(ref _autoOptimizeSlowDocs, value);
    }

    public bool AutoUpdateDocuments
    {
        get => _autoUpdateDocuments;
        set => Notifier.SetProperty(ref _autoUpdateDocuments, value);
    }

    // These backing fields hold the page's edited values; they reach AppSettings only through
    // SaveChangesInternal.
    private int _mediaTreeNodeInitialBatchSize;
    private bool _isTypeToSelectEnabled;
    private bool _showTargetNotebookAddsWhilePresenting;
    private double _mediaScriptWaitSeconds;
    private bool _mediaScriptAutoAdvance;
    private int _searchMaxResultCount;
    private bool _autoOptimizeSlowDocs;
    private bool _autoUpdateDocuments;
}
