using OblaRo.Settings;

namespace OblaRo.ViewModels.Preferences;

/// <summary>
///     The view model for the application-wide settings: the user interface, updates, hardware
///     acceleration, the case database and experimental features.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IGeneralPreferencesViewModel))]
public sealed class GeneralPreferencesViewModel : PreferencesSettingsViewModelBase, IGeneralPreferencesViewModel
{
    private float _uiScale;
    private bool _isFullKeyboardNavigationEnabled;
    private bool _isHardwareAccelerationDisabled;
    private bool _resetHardwareAccelerationOnAppFocus;
    private bool _showOnlineHelpLinks;
    private string _releaseTrack;
    private bool _checkForUpdatesAtLaunch;
    private ItemViewModel<IBoxed<DatabaseJournalMode>> _selectedJournalMode;
    private int _changePollingSeconds;
    private bool _autoOptimizeDatabaseOnOpen;
    private string _featureFlags;


    /// <summary>
    ///     The journal modes a case database can use.
    /// </summary>
    public ObservableList<ItemViewModel<IBoxed<DatabaseJournalMode>>> JournalModes { get; } = new();


    public GeneralPreferencesViewModel(IPreferencesViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "General";

        JournalModes.SetItems(new[]
        {
            new ItemViewModel<IBoxed<DatabaseJournalMode>>(DatabaseJournalMode.Delete.Box(), "Delete", ViewModelContext),
            new ItemViewModel<IBoxed<DatabaseJournalMode>>(DatabaseJournalMode.Truncate.Box(), "Truncate", ViewModelContext),
            new ItemViewModel<IBoxed<DatabaseJournalMode>>(DatabaseJournalMode.Persist.Box(), "Persist", ViewModelContext),
            new ItemViewModel<IBoxed<DatabaseJournalMode>>(DatabaseJournalMode.WriteAheadLog.Box(), "Write-Ahead Log", ViewModelContext),
            new ItemViewModel<IBoxed<DatabaseJournalMode>>(DatabaseJournalMode.Memory.Box(), "Memory", ViewModelContext),
            new ItemViewModel<IBoxed<DatabaseJournalMode>>(DatabaseJournalMode.Off.Box(), "Off", ViewModelContext)
        });
    }


    /// <inheritdoc />
    public override Task Reload(bool reloadCaseSettings)
    {
        return TaskHelper.InvokeAndReturnAsTask(() =>
        {
            var settings = AppSettings;

            UIScale = settings.UserInterface.UIScale;
            IsFullKeyboardNavigationEnabled = settings.UserInterface.IsFullKeyboardNavigationEnabled;
            IsHardwareAccelerationDisabled = settings.UserInterface.IsHardwareAccelerationDisabled;
            ResetHardwareAccelerationOnAppFocus = settings.UserInterface.ResetUIHardwareAccelerationOnAppFocus;
            ShowOnlineHelpLinks = settings.UserInterface.ShowOnlineHelpLinks;
            ReleaseTrack = settings.Updater.ReleaseTrack;
            CheckForUpdatesAtLaunch = settings.Updater.CheckForUpdatesAtLaunch;
            // A stored mode not in JournalModes leaves the selection null, and saving then keeps
            // the stored mode.
            SelectedJournalMode = JournalModes.SingleOrDefault(m => Equals(m.Item.Value, settings.Database.JournalMode));
            ChangePollingSeconds = (int)Math.Round(settings.Database.ChangePollingInterval.TotalSeconds);
            AutoOptimizeDatabaseOnOpen = settings.Database.AutoOptimizeOnOpen;
            FeatureFlags = string.Join(", ", settings.General.FeatureFlags);
        });
    }


    /// <inheritdoc />
    public override bool Validate()
    {
        // A release track is required: the updater looks releases up by it.
        return !string.IsNullOrWhiteSpace(ReleaseTrack);
    }


    /// <inheritdoc />
    public override Task SaveChanges()
    {
        var settings = OblaRoContext.AppSettings;
        SaveChangesInternal(settings.UserInterface, settings.Updater, settings.Database, settings.General);
        return Task.CompletedTask;
    }


    private void SaveChangesInternal(
        UserInterfaceSettings userInterface,
        UpdaterSettings updater,
        DatabaseSettings database,
        GeneralSettings general)
    {
        userInterface.UIScale = UIScale;
        userInterface.IsFullKeyboardNavigationEnabled = IsFullKeyboardNavigationEnabled;
        userInterface.IsHardwareAccelerationDisabled = IsHardwareAccelerationDisabled;
        userInterface.ResetUIHardwareAccelerationOnAppFocus = ResetHardwareAccelerationOnAppFocus;
        userInterface.ShowOnlineHelpLinks = ShowOnlineHelpLinks;

        updater.ReleaseTrack = ReleaseTrack.Trim();
        updater.CheckForUpdatesAtLaunch = CheckForUpdatesAtLaunch;

        database.JournalMode = SelectedJournalMode?.Item.Value ?? database.JournalMode;
        database.ChangePollingInterval = TimeSpan.FromSeconds(ChangePollingSeconds);
        database.AutoOptimizeOnOpen = AutoOptimizeDatabaseOnOpen;

        // Flags are entered as one list separated by commas, semicolons or spaces; "a, b;c" gives
        // a, b and c. An unchanged list keeps the stored instance, so no change is announced.
        var flags = (FeatureFlags ?? string.Empty)
            .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (!flags.SequenceEqual(general.FeatureFlags))
        {
            general.FeatureFlags = flags.AsReadOnlyArray();
        }
    }


    /// <inheritdoc />
    public override Task<bool> IsDirty()
    {
        var settings = OblaRoContext.AppSettings;
        // The edited values are applied to copies, so one equivalence check per group covers every
        // field, including the rounding of the polling interval to whole seconds.
        var userInterface = settings.UserInterface.Clone(true);
        var updater = settings.Updater.Clone(true);
        var database = settings.Database.Clone(true);
        var general = settings.General.Clone(true);

        SaveChangesInternal(userInterface, updater, database, general);

        return Task.FromResult(
            !settings.UserInterface.IsEquivalent(userInterface)
            || !settings.Updater.IsEquivalent(updater)
            || !settings.Database.IsEquivalent(database)
            || !settings.General.IsEquivalent(general));
    }


    /// <summary>
    ///     Puts the user interface scale back to the default.
    /// </summary>
    public async Task SetUIScaleDefault()
    {
        UIScale = (await GetDefaults()).UserInterface.UIScale;
    }


    /// <inheritdoc />
    public override IEnumerable<PreferencesSearchEntry> GetSearchEntries()
    {
        var list = new List<PreferencesSearchEntry>
        {
            CreateSearchEntry(
                "general.ui-scaling",
                "User interface scaling",
                PreferencesLayout.UserInterface.Appearance,
                "Make the user interface larger or smaller",
                "ui scale scaling zoom size larger smaller text"),
            CreateSearchEntry(
                "general.full-keyboard-navigation",
                "Full keyboard navigation",
                PreferencesLayout.UserInterface.Accessibility,
                "Move between all controls with the keyboard",
                "keyboard navigation tab focus accessibility"),
            CreateSearchEntry(
                "general.help-links",
                "Show online help links",
                PreferencesLayout.OnlineFeatures.HelpLinks,
                "Show links to the online help and support site",
                "help support links online"),
            CreateSearchEntry(
                "general.hardware-acceleration",
                "Disable hardware acceleration",
                PreferencesLayout.Advanced.HardwareAcceleration,
                "Draw the user interface without the graphics card",
                "hardware acceleration gpu graphics rendering recovery"),
            CreateSearchEntry(
                "general.database",
                "Case database",
                PreferencesLayout.Advanced.Database,
                "Journal mode, change polling and optimizing on open",
                "database journal polling optimize sqlite"),
            CreateSearchEntry(
                "general.feature-flags",
                "Feature flags",
                PreferencesLayout.Advanced.ExperimentalFeatures,
                "Turn experimental features on",
                "feature flags experimental developer")
        };

        // The updates section is only listed when online updates are part of this build.
        if (Globals.HasFeature_Updates_Online)
        {
            list.Add(CreateSearchEntry(
                "general.release-track",
                "Release track",
                PreferencesLayout.OnlineFeatures.Updates,
                "Choose which releases to update to",
                "updates release track beta stable check launch"));
        }

        return list;
    }


    public float UIScale
    {
        get => _uiScale;
        // Scales below half size are raised to 0.5, so the interface stays usable.
        set => Notifier.SetProperty(ref _uiScale, Math.Max(value, 0.5f));
    }

    public bool IsFullKeyboardNavigationEnabled
    {
        get => _isFullKeyboardNavigationEnabled;
        set => Notifier.SetProperty(ref _isFullKeyboardNavigationEnabled, value);
    }

    public bool IsHardwareAccelerationDisabled
    {
        get => _isHardwareAccelerationDisabled;
        set => Notifier.SetProperty(ref _isHardwareAccelerationDisabled, value);
    }

    /// <summary>
    ///     Gets or sets whether hardware acceleration is turned back on when the app regains focus,
    ///     which recovers the rendering after a graphics driver reset.
    /// </summary>
    public bool ResetHardwareAccelerationOnAppFocus
    {
        get => _resetHardwareAccelerationOnAppFocus;
        set => Notifier.SetProperty(ref _resetHardwareAccelerationOnAppFocus, value);
    }

    public bool ShowOnlineHelpLinks
    {
        get => _showOnlineHelpLinks;
        set => Notifier.SetProperty(ref _showOnlineHelpLinks, value);
    }

    public string ReleaseTrack
    {
        get => _releaseTrack;
        set => Notifier.SetProperty(ref _releaseTrack, value);
    }

    public bool CheckForUpdatesAtLaunch
    {
        get => _checkForUpdatesAtLaunch;
        set => Notifier.SetProperty(ref _checkForUpdatesAtLaunch, value);
    }

    public ItemViewModel<IBoxed<DatabaseJournalMode>> SelectedJournalMode
    {
        get => _selectedJournalMode;
        set => Notifier.SetProperty(ref _selectedJournalMode, value);
    }

    /// <summary>
    ///     Gets or sets how often, in seconds, a shared case database is checked for changes.
    /// </summary>
    public int ChangePollingSeconds
    {
        get => _changePollingSeconds;
        // Values below 1 are raised to one second, so polling never runs continuously.
        set => Notifier.SetProperty(ref _changePollingSeconds, Math.Max(value, 1));
    }

    public bool AutoOptimizeDatabaseOnOpen
    {
        get => _autoOptimizeDatabaseOnOpen;
        set => Notifier.SetProperty(ref _autoOptimizeDatabaseOnOpen, value);
    }

    /// <summary>
    ///     Gets or sets the custom feature flags as one list separated by commas.
    /// </summary>
    public string FeatureFlags
    {
        get => _featureFlags;
        set => Notifier.SetProperty(ref _featureFlags, value);
    }
}
