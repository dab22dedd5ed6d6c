namespace OblaRo.ViewModels.Preferences;

/// <summary>
///     The view model for settings related to logging.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IDiagnosticsPreferencesViewModel))]
public sealed class DiagnosticsPreferencesViewModel : PreferencesSettingsViewModelBase, IDiagnosticsPreferencesViewModel
{
    private readonly ILogger _logger;

    private ItemViewModel<IBoxed<LogLevel>> _selectedLogLevel;
    private int _logFileMaxMegabytes;
    private string _logFilePath;
    private bool _automaticallySendErrorTelemetry;
    private bool _showFeedbackOptions;


    /// <summary>
    ///     Contains a list of all possible log levels.
    /// </summary>
    public ObservableList<ItemViewModel<IBoxed<LogLevel>>> LogLevels { get; } = new();


    /// <summary>
    ///     Creates a new instance of <see cref="DiagnosticsPreferencesViewModel" />.
    /// </summary>
    public DiagnosticsPreferencesViewModel(ILogger logger, IPreferencesViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        _logger = logger;
        DisplayName = "Log";

        LogLevels.SetItems(new[]
        {
            new ItemViewModel<IBoxed<LogLevel>>(LogLevel.None.Box(), "None", ViewModelContext),
            new ItemViewModel<IBoxed<LogLevel>>(LogLevel.Error.Box(), "Errors", ViewModelContext),
            new ItemViewModel<IBoxed<LogLevel>>(LogLevel.Warning.Box(), "Warnings", ViewModelContext),
            new ItemViewModel<IBoxed<LogLevel>>(LogLevel.Information.Box(), "Information", ViewModelContext)
        });
    }


    /// <summary>
    /// Shows the default total as per-file size times file count, e.g. 10 MB each with a count of 5
    /// gives 50. The per-file size is cut to whole megabytes before multiplying.
    /// </summary>
    public async Task SetLogFileMaxSizeDefault()
    {
        var defaults = (await GetDefaults()).Diagnostics;
        LogFileMaxMegabytes = (int)defaults.LogFileMaxSizeEach.Megabytes * defaults.LogFileMaxCount;
    }


    /// <inheritdoc />
    public override Task Reload(bool reloadCaseSettings)
    {
        return TaskHelper.InvokeAndReturnAsTask(() =>
        {
            var diag = AppSettings.Diagnostics;

            // A stored level not in LogLevels leaves the selection null, and saving then falls
            // back to Info.
            SelectedLogLevel = LogLevels.SingleOrDefault(l => Equals(l.Item.Value, diag.LogLevel));
            // Same total as the defaults: per-file size times file count, in whole megabytes.
            LogFileMaxMegabytes = (int)diag.LogFileMaxSizeEach.Megabytes * diag.LogFileMaxCount;
            LogFilePath = ViewModelContext.Paths.Log;
            AutomaticallySendErrorTelemetry = diag.AutomaticallySendErrorTelemetry;
            ShowFeedbackOptions = diag.ShowFeedbackOptions;
        });
    }


    /// <inheritdoc />
    public override bool Validate()
    {
        return true; // logging doesn't reference anything that can be validated
    }


    /// <inheritdoc />
    public override async Task SaveChanges()
    {
        // Writes into the live settings object. Its reference identity is what lets log files be
        // rolled below.
        await SaveChangesInternal(OblaRoContext.AppSettings.Diagnostics);

        // Set only here and not in SaveChangesInternal, so the dirty check never changes the
        // app-wide flag.
        Globals.ShowFeedbackOptions = ShowFeedbackOptions;
    }


    private async Task SaveChangesInternal(DiagnosticSettings settings)
    {
        settings.LogLevel = SelectedLogLevel?.Item.Value ?? LogLevel.Information;
        // The user edits a total, but settings store a file count, rounded down. For example, 55
        // MB total with 10 MB per file gives 5 files.
        int newLogFileMaxCount = (int)Math.Floor(LogFileMaxMegabytes / settings.LogFileMaxSizeEach.Megabytes);

        if (newLogFileMaxCount != settings.LogFileMaxCount)
        {
            settings.LogFileMaxCount = newLogFileMaxCount;

            // IsDirty runs this same method on a clone, and this check keeps that dry run from
            // touching files on disk.
            if (ReferenceEquals(settings, OblaRoContext.AppSettings.Diagnostics)) // only trim files when it's global app settings
            {
                // Rolling touches the file system, so it runs off the calling thread.
                await Task.Run(() => _logger.RollLogFiles());
            }
        }

        settings.AutomaticallySendErrorTelemetry = AutomaticallySendErrorTelemetry;
        settings.ShowFeedbackOptions = ShowFeedbackOptions;
    }


    /// <inheritdoc />
    public override async Task<bool> IsDirty()
    {
        var originalSettings = OblaRoContext.AppSettings.Diagnostics;
        // Applies the edited values to a copy so one equivalence check covers every field. This
        // includes the rounding to whole files, so a total that rounds back to the same count is
        // not dirty.
        var currentSettings = originalSettings.Clone(true);

        await SaveChangesInternal(currentSettings);

        return !originalSettings.IsEquivalent(currentSettings);
    }


    /// <inheritdoc />
    public override IEnumerable<PreferencesSearchEntry> GetSearchEntries()
    {
        var list = new List<PreferencesSearchEntry>();

        list.Add(CreateSearchEntry(
            "log.log-output",
            "Log output",
            "advanced.logging",
            "Change what information is provided by your logs",
            "log output level debug diagnostics help"));

        list.Add(CreateSearchEntry(
            "log.maximum-log-size",
            "Maximum log size",
            "advanced.logging",
            "Determine how big you want your logs to be",
            "log size space capacity debug help"));

        list.Add(CreateSearchEntry(
            "log.log-file-location",
            "Log file location",
            "advanced.logging",
            "View the location where your log files are stored",
            "log file location folder open debug diagnostics help"));

        // Search entries are listed only for telemetry features present in this build.
        if (Globals.HasFeature_Telemetry_UserReports)
        {
            list.Add(CreateSearchEntry(
                "log.show-feedback-options",
                "Show feedback and error reporting options",
                "online.feedback",
                "Shows the options for sending feedback and error reports to OblaRo Support",
                "feedback error report send support contact online hide"));
        }

        if (Globals.HasFeature_Telemetry_Diagnostic)
        {
            list.Add(CreateSearchEntry(
                "log.automatically-send-telemetry",
                "Automatically report problems to OblaRo",
                "online.feedback",
                "Configure whether or not to send error reporting info to OblaRo",
                "error reporting telemetry crash report online sentry"));
        }

        return list;
    }


    /// <summary>
    ///     Gets the path to the current log file.
    /// </summary>
    public string LogFilePath
    {
        get => _logFilePath;
        set => Notifier.SetProperty(ref _logFilePath, value);
    }

    /// <summary>
    ///     Gets or sets whether to show customer feedback options (Feedback, Error Report) in the application.
    /// </summary>
    public bool ShowFeedbackOptions
    {
        get => _showFeedbackOptions;
        set => Notifier.SetProperty(ref _showFeedbackOptions, value);
    }

    /// <summary>
    ///     Gets or sets whether to automatically send error telemetry, when enabled.
    /// </summary>
    /// <remarks>
    ///     When set to FALSE, the user will see an option to send error telemetry on a crash log. When this is set to TRUE,
    ///     a crash log is sent to the OblaRo support servers.
    /// </remarks>
    public bool AutomaticallySendErrorTelemetry
    {
        get => _automaticallySendErrorTelemetry;
        set => Notifier.SetProperty(ref _automaticallySendErrorTelemetry, value);
    }

    /// <summary>
    ///     Gets or sets the maximum total size of all log files, in megabytes.
    /// </summary>
    public int LogFileMaxMegabytes
    {
        get => _logFileMaxMegabytes;
        // Values below 1 are raised to 1 MB, so the total is never zero or negative.
        set => Notifier.SetProperty(ref _logFileMaxMegabytes, Math.Max(value, 1));
    }

    /// <summary>
    ///     Gets or sets the logging mode (level) that dictates what information is logged.
    /// </summary>
    public ItemViewModel<IBoxed<LogLevel>> SelectedLogLevel
    {
        get => _selectedLogLevel;
        set => Notifier.SetProperty(ref _selectedLogLevel, value);
    }


    // ========================================================================================
    // == COMMAND HANDLERS ====================================================================
    // ========================================================================================


    public Task HandleOpenLogFileLocationClick()
    {
        return Commands.OpenInFilesystem.Execute(ViewModelContext.Paths.Log);
    }
}
