/*
 * Runs the application's lifecycle: a one-time startup sequence, a main-thread shutdown with a
 * kill watchdog, license status tracking and warnings, help topic loading, and a heartbeat that
 * watches CPU load. Services are held as Lazy values and resolved by the accessor properties on
 * first use, so the constructor only wires fields, the timer and the state handler. A private
 * state holder moves from ApplicationNotStarted to ApplicationLoading to CaseNotLoaded during
 * Startup, and Shutdown can switch it to ApplicationUnloading at any point; each change refreshes
 * commands and the busy/started properties. OnStartingUp starts the initial license validation
 * task and CheckLicenseValidationInitialResult awaits it, so Startup must run them in that order.
 * The heartbeat is enabled only once startup completes and is disposed first thing in shutdown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Humanizer;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Graphics.Rendering;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Net;
using OblaRo.Properties;
using OblaRo.Settings;
using OblaRo.Logging;
using OblaRo.ViewModels;
using OblaRo.Utils;
using OblaRo.Threading;
using OblaRo.Web;

namespace OblaRo.Services;

public partial interface IOblaRoContext : IAppContext { }

/// <summary>
/// Registered with a singleton creation policy under IOblaRoContext, so the state, timer and
/// license status below are shared by every consumer of that interface.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IOblaRoContext))]
public class OblaRoContext : ObservableObject, IOblaRoContext
{
    /// <summary>
    /// Every service field is Lazy and read only through the matching property further down, so a
    /// service is created the first time some step touches it, not when this context is
    /// constructed.
    /// </summary>
    private readonly Lazy<IWindowViewModel> _mainModel;
    private readonly Lazy<ILicenseActivationViewModel> _licenseActivationModel;
    private readonly Lazy<IAppSettings> _appSettings;
    private readonly Lazy<Commands.ICommandManager> _commandManager;
    private readonly Lazy<IMessenger> _messenger;
    private readonly Lazy<IFileManager> _fileManager;
    private readonly Lazy<IPaths> _paths;
    private readonly Lazy<Threading.IWorkList> _workList;
    private readonly Lazy<Logging.ILogger> _logger;
    private readonly Lazy<ISystemInfo> _systemInfo;
    private readonly Lazy<IKeyHookService> _keyHookService;
    private readonly Lazy<INavigationService> _navigationService;
    private readonly Lazy<ILicenseService> _licenseService;
    private readonly Lazy<IMainThreadDispatcher> _mainThreadDispatcher;
    private readonly Lazy<ISignatureValidator> _signatureValidator;
    private readonly Lazy<ICaseProvider> _caseProvider;
    private readonly Lazy<IHelpDirectory> _help;
    private readonly Lazy<IAppDiagnostics> _diag;
    private readonly Lazy<IUpdatesService> _updates;

    /// <summary>
    /// Keeps its sampling state between heartbeats; CheckCpuLoad feeds it this process's CPU time
    /// and logs only when it returns a report.
    /// </summary>
    private readonly CpuLoadMonitor _cpuLoad = new(
        Environment.ProcessorCount,
        highMachinePercent: 50,
        highCores: 2,
        consecutiveSamples: 3);

    /// <summary>
    /// Nullable because ShutdownInternal disposes the timer and clears this field, which lets
    /// Startup's enable check skip a timer that shutdown already took down.
    /// </summary>
    private System.Timers.Timer? _heartbeat;
    /// <summary>
    /// Filled by RegisterAssembly (this assembly from the constructor, more from derived
    /// constructors, which run before Startup) and checked in ValidateAssemblies.
    /// </summary>
    private readonly List<string> _assemblyPaths = new();
    private string? _platformName;
    /// <summary>
    /// Set in OnStartingUp and awaited with a null-forgiving operator in
    /// CheckLicenseValidationInitialResult, so an OnStartingUp override must call the base method
    /// before Startup reaches that check.
    /// </summary>
    private Task? _licenseValidationTask;
    private LicenseStatus _licenseStatus;
    /// <summary>
    /// Cached on the first heartbeat so each sample reuses one Process object.
    /// </summary>
    private Process? _thisProcess;

    /// <summary>
    /// Every transition raises Changed, which the constructor routes to HandleStateChanged.
    /// </summary>
    private StateHolder<AppState> State { get; } = new(AppState.ApplicationNotStarted);

    // Constructor ========================================================

    public OblaRoContext(
        Func<IWindowViewModel> mainModel,
        Lazy<IAppSettings> appSettings,
        Lazy<IMessenger> messenger,
        Lazy<Threading.IWorkList> workList,
        Lazy<Commands.ICommandManager> commandManager,
        Lazy<IFileManager> fileManager,
        Lazy<IKeyHookService> keyHookService,
        Lazy<ILicenseService> licenseService,
        Lazy<Logging.ILogger> logger,
        Lazy<ISystemInfo> systemInfo,
        Lazy<INavigationService> navigationService,
        Lazy<IPaths> paths,
        Lazy<ILicenseActivationViewModel> licenseActivationModel,
        Lazy<IMainThreadDispatcher> mainThreadDispatcher,
        Lazy<ISignatureValidator> signatureValidator,
        Lazy<ICaseProvider> caseProvider,
        Lazy<IHelpDirectory> help,
        Lazy<IAppDiagnostics> diag,
        Lazy<IUpdatesService> updates)
    {
        RegisterAssembly<OblaRoContext>();

        // The factory is wrapped so it runs at most once, on the first MainModel read (when
        // OnStartingUp shows the main view); Lazy's default mode also keeps concurrent first reads
        // to a single call.
        _mainModel = new Lazy<IWindowViewModel>(() => mainModel());
        _caseProvider = caseProvider;
        _signatureValidator = signatureValidator;
        _appSettings = appSettings;
        _messenger = messenger;
        _workList = workList;
        _commandManager = commandManager;
        _fileManager = fileManager;
        _keyHookService = keyHookService;
        _mainThreadDispatcher = mainThreadDispatcher;
        _paths = paths;
        _logger = logger;
        _systemInfo = systemInfo;
        _licenseService = licenseService;
        _navigationService = navigationService;
        _licenseActivationModel = licenseActivationModel;
        _help = help;
        _diag = diag;
        _updates = updates;

        // The timer starts disabled and is only enabled at the end of Startup; with AutoReset it
        // fires every 2.5 seconds, and with no synchronizing object Elapsed runs on a thread-pool
        // thread.
        _heartbeat = new System.Timers.Timer();
        _heartbeat.Elapsed += HandleHeartbeatIntervalElapsed;
        _heartbeat.Interval = 2500;
        _heartbeat.AutoReset = true;

        State.Changed += HandleStateChanged;
    }

    // Startup ============================================================

    public virtual IDisposable SuppressSystemSleep() => new Disposable();

    /// <summary>
    /// Runs at most once: a second call, or a call after Shutdown has changed the state, returns at
    /// the first guard without doing anything.
    /// </summary>
    public async Task Startup()
    {
        try
        {
            // Moves to ApplicationLoading only if the state is still ApplicationNotStarted.
            if (!State.TrySetIf(AppState.ApplicationLoading, AppState.ApplicationNotStarted))
                return;

            Log.Info("Begin app initialization.", LogAspect.Initialization);

            Diagnostics.SetAppContext(AppDiagnosticsContext.Create());

            // Only the evaluation of this property matters here; its value is discarded.
            _ = Globals.HasFeature_Telemetry_Any;

            // Runs before settings or views are touched; a failed signature check throws into the
            // general catch below, which notifies and rethrows.
            ValidateAssemblies();

            AppSettings.SetDefaults();

            // The finally block expires this notification whether the startup steps complete or
            // throw.
            var n = AppMessenger.Notify(Resources.Notification_StartupBeginning, 0);
            try
            {
                // Registered before OnStartingUp shows the main view, so the handler is already in
                // place when the view can report that it is ready.
                AppMessenger.Register<MainViewReadyMessage>(this, HandleMainViewReady);

                await OnStartingUp();
                await OnStartup();
            }
            finally { n.Expire(); }

            // Must come after OnStartingUp, because that step starts the license task this method
            // awaits.
            await CheckLicenseValidationInitialResult();

            AppMessenger.Notify(Resources.Notification_StartupComplete);

            // The pattern match skips enabling when Shutdown has already cleared and disposed the
            // timer.
            if (_heartbeat is { } heartbeat)
                heartbeat.Enabled = true;

            // Succeeds only if still ApplicationLoading; if Shutdown switched to
            // ApplicationUnloading meanwhile, startup ends quietly, and any other state is treated
            // as unexpected.
            if (!State.TrySetIf(AppState.CaseNotLoaded, AppState.ApplicationLoading))
            {
                if (State.Current == AppState.ApplicationUnloading)
                {
                    Log.Info("Ending initialization due to app shutdown.", LogAspect.Initialization);
                    return;
                }

                Guard.ThrowUnexpected();
            }

            Log.Info("End app initialization.", LogAspect.Initialization);
        }
        catch (TaskCanceledException)
        {
            // A cancellation is logged and swallowed, leaving the state at ApplicationLoading, so
            // IsBusy and IsStartingUp stay true.
            Log.Info("Ending initialization due to startup cancellation.", LogAspect.Initialization);
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.Initialization, false);
            AppMessenger.Notify(Resources.Notification_StartupFailed);
            Log.Info("Ending initialization due to error.", LogAspect.Initialization);
            // The bare rethrow keeps the original stack trace for the caller.
            throw;
        }
    }

    // Public members =====================================================

    public async Task Shutdown(bool didUserInitiateShutdown = false)
    {
        // Set without an expected-state check so shutdown wins from any state; this also makes
        // Startup's final transition fail and return early.
        State.TrySet(AppState.ApplicationUnloading);

        // All teardown runs through the main-thread dispatcher, since it stops presentation and
        // render loops.
        await MainThreadDispatcher.InvokeAsync(() =>
        {
            return ShutdownInternal(didUserInitiateShutdown);
        });
    }

    /// <summary>
    /// Tries the online help config first and, if that is unavailable or yields no topics, loads
    /// the help file bundled in the assets folder; a DownloadException ends the method without
    /// loading the bundled file, and other errors are logged.
    /// </summary>
    public async Task RefreshHelp(CancellationToken token = default)
    {
        if (!Globals.CanShowOnlineHelpLinks)
            return;

        string os = Globals.Platform.Target.GetOsName(true);

        try
        {
            if (Globals.HasFeature(Feature.HelpLinks_OnlineDynamic) && NetworkHelper.IsNetworkConnected())
            {
                string url = WebServiceAddress.Rebase(string.Format(Resources.App_HelpConfigUri, os));
                // The current tick count makes every request URL different, so a cached copy of
                // the config is not reused.
                string querystring = $"?dc={DateTime.Now.Ticks}";
                string requestUri = url + querystring;

                // Path.GetTempFileName creates an empty file and returns its path; the download
                // then writes into it.
                string destinationPath = Path.GetTempFileName();
                var status = new ExecutionStatus(token);
                await FileManager.DownloadFile(requestUri, destinationPath, 10, status);

                bool success = LoadHelpTopicsFromFile(destinationPath);

                if (success)
                    return;
            }

            // For an OS name such as "linux" this resolves to help-linux.json inside the assets
            // folder.
            string helpFilePath = Path.Combine(Paths.AssetsFolder, "help-" + os + ".json");
            LoadHelpTopicsFromFile(helpFilePath);
        }
        catch (DownloadException) { }
        catch (Exception ex) { Log.Handle(ex, LogAspect.Initialization); }
    }

    // Protected members ===================================================

    protected void RegisterAssembly<T>()
    {
        // Stores the file location of the assembly that defines T, for ValidateAssemblies to
        // check.
        _assemblyPaths.Add(typeof(T).Assembly.Location);
    }

    // 'On' methods.

    protected virtual async Task OnStartingUp()
    {
        // Points the working directory at the executing assembly's folder so relative paths
        // resolve from the install location.
        Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;

        FileManager.EnsureFolder(Paths.TempFolder);

        var settings = AppSettings;
        // Subscribed before settings load; the explicit OnFeatureFlagsChanged call at the end
        // applies the loaded flags once.
        settings.General.FeatureFlagsChanged += HandleAppSettingsFeatureFlagsChanged;

        Guard.IsDebuggerAttached = Debugger.IsAttached;

        Log.Initialize(Logger);
        DiagnosticsBootstrapper.LogUnobservedTaskExceptions();

        // CommandManager initialization is started on the thread pool; faults are logged.
        await Task.Run(() => CommandManager.Initialize().HandleFaulted());

        // Reads the runtime's product version from the file that contains System.Uri.
        string runtimeVersion = FileVersionInfo.GetVersionInfo(typeof(Uri).Assembly.Location).ProductVersion!;

        Log.Info($"{Globals.AppName} {Version}{VersionSuffix}");
        Log.Info($"Sku: {Globals.Sku}");
        Log.Info($"Runtime version: {runtimeVersion} (System.dll), {Environment.Version} (CLR)");

        Log.Info("Telemetry: " + DescribeTelemetry());

        var m = AppMessenger.Notify(Resources.Notification_LoadingSettings, 0);
        try
        {
            await settings.Load();

            Log.Info("Settings loaded.");

            // Launch overrides are applied after Load so they take precedence over saved values.
            if (Globals.LaunchOptions.HasOverrides)
                Globals.LaunchOptions.ApplyTo(settings);

            settings.UserInterface.GraphicsBackendChanged +=
                HandleAppSettingsGraphicsBackendChanged;
            // Calling the handler once with a null sender applies the loaded value now; the event
            // covers later changes only. The GPU timing handler below follows the same pattern.
            HandleAppSettingsGraphicsBackendChanged(null, EventArgs.Empty);

            settings.Diagnostics.MeasureGpuTimeChanged += HandleAppSettingsMeasureGpuTimeChanged;
            HandleAppSettingsMeasureGpuTimeChanged(null, EventArgs.Empty);

            // The lambda reads the setting each time it is called, so a later change is picked up
            // without re-registering.
            DiagnosticsBootstrapper.AutomaticErrorReportingProvider = () =>
                settings.Diagnostics.AutomaticallySendErrorTelemetry;
        }
        finally { m.Expire(); }

        // Started without awaiting so validation runs alongside showing the main view;
        // CheckLicenseValidationInitialResult awaits it after startup.
        _licenseValidationTask = Task.Run(async () =>
        {
            Log.Info("Begin initial license validation.", LogAspect.License);
            await LicenseService.Validate(false);
            Log.Info("End initial license validation.", LogAspect.License);
        });

        // The saved visibility is held here, forced to true while the main view is shown, then
        // restored.
        bool showRibbon = AppSettings.UserInterface.IsWorkspaceToolbarVisible;
        // Always show the toolbar until it is authorized.
        AppSettings.UserInterface.IsWorkspaceToolbarVisible = true;

        await NavigationService.Show(MainModel);

        AppSettings.UserInterface.IsWorkspaceToolbarVisible = showRibbon;

        // Bound only after the main view is shown; ShutdownInternal unbinds it as its first
        // teardown step.
        KeyHookService.Bind();

        OnFeatureFlagsChanged();
    }

    protected virtual async Task OnStartup()
    {
        Log.Info("Loading system info...");
        await SystemInfo.Refresh(SystemInfoRefreshFlags.All);
        // ToString is split into non-empty lines so each line of hardware information is logged
        // with an indent.
        string[] sysInfo = ((object)SystemInfo).ToString()!
            .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

        Log.Info("Operating system: " + SystemInfo.PlatformName);
        Log.Info("Working directory: " + Environment.CurrentDirectory);
        Log.Info("Hardware information:");

        foreach (string line in sysInfo)
            Log.Info("  " + line);

        this.CheckCaseTemplate();

        // The task is not awaited, so startup completes without it; after a 5-second delay it runs
        // the launch update check (if enabled) and then refreshes help, with faults handled by
        // HandleFaulted.
        if (Globals.HasFeature_Updates_Online || Globals.HasFeature_HelpLinks_Online)
        {
            Task.Run(async () =>
            {
                // Give the app a moment to settle before firing network requests.
                await Task.Delay(5000);

                if (_updates.Value.IsLaunchCheckEnabled)
                    await CommandManager.Commands.CheckForUpdates.Execute();

                await RefreshHelp();
            }).HandleFaulted();
        }
    }

    // Logs whether the installed case template is a SQLite database, so a
    // blank-case failure is diagnosable from the log alone.
    private void CheckCaseTemplate()
    {
        try
        {
            var path = Paths.CaseTemplateFile;

            // A null result counts as a valid header; any other value is logged as the problem
            // found.
            var problem = SqliteFile.CheckHeader(path);

            if (problem == null)
                Log.Info($"Case template: {path}");
            else
                Log.Warning($"The case template is not a SQLite database: {problem}. " +
                    "New cases cannot be created until OblaRo is reinstalled.",
                    details: path);
        }
        catch (Exception ex)
        {
            // Best-effort diagnostic only — never let it block startup.
            Log.Warning("The case template could not be checked.", details: ex.Message);
        }
    }

    /// <summary>
    /// Runs after the case is closed and background work is cancelled, saving recent displays, the
    /// user workspace and then settings.
    /// </summary>
    protected virtual async Task OnShuttingDown()
    {
        NavigationService.Presentation.SaveRecentDisplays();

        await CommandManager.Commands.SaveUserWorkspace.Execute();
        await AppSettings.Save();
    }

    protected virtual void OnShutdown(bool userInitiatedShutdown) { }
    protected virtual void OnHeartbeat() { }
    /// <summary>
    /// Pushes the current feature flags from settings into Globals; called once at the end of
    /// OnStartingUp and again on every flag change.
    /// </summary>
    protected virtual void OnFeatureFlagsChanged() => Globals.SetFeatureFlags(AppSettings.General.FeatureFlags);

    /// <summary>
    /// Tears down in a fixed order and records each step in finalStep, so the watchdog can name the
    /// step it caught if shutdown hangs.
    /// </summary>
    private async Task ShutdownInternal(bool userInitiatedShutdown)
    {
        string finalStep = "closing";

        // The field is cleared before the timer is disposed, so no later heartbeat or Startup
        // check sees it; a repeated shutdown finds null and skips this block.
        var h = _heartbeat;
        if (h is not null)
        {
            _heartbeat = null;
            try
            {
                h.Enabled = false;
                h.Dispose();
            }
            catch (ObjectDisposedException) { }
        }

        try
        {
            Log.Info("Closing application...");

            if (!userInitiatedShutdown)
            {
                Log.Warning("App was not closed by the user.");
            }

            finalStep = "setting timer";

            // Not awaited: a watchdog that, 9 seconds from here, logs and then a second later
            // exits the process with code 0 unless a debugger is attached.
            Task.Run(async () =>
            {
                await Task.Delay(9000);

                if (Guard.IsDebuggerAttached)
                {
                    // Leave the process alone while a debugger is attached, so a
                    // hanging shutdown reproduces and can be inspected.
                    Log.Warning($"Shutdown has not completed after 9 seconds ({finalStep}). " +
                        "Outside the debugger the process would be killed now.");
                    return;
                }

                Log.Info($"Killing application ({finalStep}).");

                // Allow any remaining logging to complete.
                await Task.Delay(1000);

                Environment.Exit(0);
            }).HandleFaulted();

            finalStep = "stopping key hook";
            // Key hooks are released before presentation and the case are stopped.
            KeyHookService.Unbind();

            finalStep = "stopping presentation";
            await NavigationService.Presentation.StopPresenting();

            finalStep = "clearing media";
            await NavigationService.Presentation.ClearAll();

            finalStep = "stopping render loops";
            await NavigationService.Presentation.StopRenderLoops();

            finalStep = "closing case";
            // The case is closed before background work is cancelled and before the shutdown
            // callbacks save the workspace and settings.
            await Case.CloseCase();

            finalStep = "cancelling background operations";
            WorkList.CancelActiveWork();

            finalStep = "performing shutdown callbacks";
            await OnShuttingDown();

            finalStep = "closing abandoned case";
            await Case.CloseAbandonedCase();

            Log.Info("Closed application.");

            finalStep = "final shutdown";
            OnShutdown(userInitiatedShutdown);

            // An OnShutdown override may have won the exit race and started tearing
            // its window down; don't pile Environment.Exit on top of it.
            if (userInitiatedShutdown)
            {
                return;
            }
        }
        catch (Exception ex) { Log.Handle(ex, LogAspect.Initialization); }

        // Reached on non-user shutdowns and whenever a teardown step throws, so the process always
        // exits here in those cases.
        finalStep = "runtime exit";

        Environment.Exit(0);
    }

    /// <summary>
    /// The check runs only when Globals.IsPublic is set; a failed validation throws into Startup's
    /// catch, which notifies startup failure and rethrows.
    /// </summary>
    private void ValidateAssemblies()
    {
        if (Globals.IsPublic)
        {
            if (!SignatureValidator.Validate(_assemblyPaths.ToArray()))
                throw new Exception("OblaRo cannot launch because the installation is damaged." +
                    Str.Nl2 + "Please reinstall the application or contact OblaRo Support for assistance.");
        }
    }

    /// <summary>
    /// Awaits the initial validation, registers for later status messages, applies the current
    /// status once, and, when it is active, starts extended validation in the background.
    /// </summary>
    private async Task CheckLicenseValidationInitialResult()
    {
        var n = AppMessenger.Notify(Resources.Notification_CheckingLicense, 0);
        try
        {
            await _licenseValidationTask!;

            // Registered only after the initial validation finishes, so status messages are
            // handled once the first result is in.
            AppMessenger.Register<LicenseStatusChangedMessage>(this, HandleLicenseStatusChanged);

            await OnLicenseStatusChanged();

            if (LicenseService.Status.IsActive())
            {
                Task.Run(async () =>
                {
                    try
                    {
                        Log.Info("Begin extended license validation.", LogAspect.License);

                        await LicenseService.Validate(true);
                    }
                    finally
                    {
                        Log.Info("End extended license validation.", LogAspect.License);
                    }
                }).HandleFaulted();
            }
        }
        finally { n.Expire(); }
    }

    protected virtual Task OnMainViewReady()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ignores Unknown. An inactive status is stored, and the activation dialog scheduled, only
    /// when the app was not licensed and no activation view is attached; a formerly active status
    /// otherwise stays in LicenseStatus. EULA-pending statuses are stored without warnings; other
    /// active statuses are stored and then checked for warnings.
    /// </summary>
    private async Task OnLicenseStatusChanged()
    {
        var state = LicenseService.Status;

        if (state.State == LicenseState.Unknown)
            return;

        // Read before any assignment below, so it reflects the previous status.
        bool wasLicensed = LicenseStatus.IsActive();

        if (!state.IsActive())
        {
            // Only prompt if we're currently showing an unlicensed license,
            // but there's no indication that the app was ever licensed, and
            // no dialog is currently attached.
            if (!wasLicensed && !LicenseActivationModel.IsViewAttached)
            {
                LicenseStatus = state;

                // Waits 5 seconds with the notification shown, then opens the activation dialog;
                // the notification expires after the dialog call returns.
                Task.Run(async () =>
                {
                    var n = AppMessenger.Notify(Resources.Notification_LicenseCheckFailed, 0);
                    await Task.Delay(5000);
                    await LicenseActivationModel.ShowDialog();
                    n.Expire();
                }).HandleFaulted();
            }

            return;
        }

        if (state.State.IsEulaPending())
        {
            LicenseStatus = state;
            return;
        }

        LicenseStatus = state;

        await ShowLicenseStatusWarnings(state);
    }

    /// <summary>
    /// The expiry warning takes precedence; the stale-offline warning is shown only when both
    /// offline flags are set and a deadline is present.
    /// </summary>
    private async Task ShowLicenseStatusWarnings(LicenseStatus status)
    {
        if (status.State.HasFlag(LicenseState.Flag_IsWithinExpiredWarningPeriod) &&
            status.TryGetExpirationDate(out var expirationDate))
        {
            // Days are floored: an expiry 3.6 days away gives 3, which ToQuantity renders as "3
            // days" (and 1 as "1 day").
            int days = (int)Math.Floor((expirationDate - DateTime.Now).TotalDays);

            string warning = $"Your license will expire on {expirationDate:d}."
                + Str.Nl2 + "You have " + "day".ToQuantity(days) + " remaining before you will "
                + "be required to activate with a new license." + Str.Nl2
                + $"Please visit {LicenseService.PurchaseUrl} to renew your subscription.";

            await NavigationService.ShowWarningDialog(warning, "License Expires Soon", true);
        }
        else if (status.State.HasFlag(LicenseState.Flag_IsWithinOfflineWarningPeriod) &&
            status.State.HasFlag(LicenseState.Flag_IsOfflineTooLong))
        {
            if (status.OnlineValidationRequiredBefore is DateTime onlineValidationRequiredBefore)
            {
                int days = (int)Math.Floor((onlineValidationRequiredBefore - DateTime.Now).TotalDays);

                string warning;

                // A deadline less than a day away floors to 0 and falls to the "immediately"
                // message.
                if (days > 0)
                {
                    warning = $"Your license is stale and must be verified online before {onlineValidationRequiredBefore:d}." + Str.Nl2
                        + "Within " + "day".ToQuantity(days) + ", please open OblaRo while connected to the internet to verify your license, to avoid having your license deactivated.";
                }
                else
                {
                    warning = "Your license is stale and must be verified online immediately." + Str.Nl2
                        + "Please re-open OblaRo while connected to the internet to verify your license, to avoid having your license deactivated.";
                }

                await NavigationService.ShowWarningDialog(warning, "License", true);
            }
        }
    }

    // Private members ====================================================

    protected IKeyHookService KeyHookService => _keyHookService.Value;
    /// <summary>
    /// Each accessor here resolves its Lazy on first read, so the first step to touch a service
    /// creates it.
    /// </summary>
    protected ILicenseActivationViewModel LicenseActivationModel => _licenseActivationModel.Value;
    protected IWindowViewModel MainModel => _mainModel.Value;
    protected ILicenseService LicenseService => _licenseService.Value;
    protected Threading.IWorkList WorkList => _workList.Value;
    protected Logging.ILogger Logger => _logger.Value;
    protected INavigationService NavigationService => _navigationService.Value;
    protected Commands.ICommandManager CommandManager => _commandManager.Value;
    protected IAppDiagnostics Diagnostics => _diag.Value;
    private ISignatureValidator SignatureValidator => _signatureValidator.Value;
    public ISystemInfo SystemInfo => _systemInfo.Value;
    public IFileManager FileManager => _fileManager.Value;
    public IMessenger AppMessenger => _messenger.Value;
    public ICaseProvider Case => _caseProvider.Value;
    /// <summary>
    /// Reads as an empty string until a value has been set.
    /// </summary>
    public string PlatformName { get => _platformName ?? string.Empty; protected set => Notifier.SetProperty(ref _platformName, value); }
    public Version Version => Globals.Version;
    public string VersionSuffix => Globals.VersionSuffix;
    /// <summary>
    /// True for every state except CaseNotLoaded and CaseLoaded.
    /// </summary>
    public bool IsBusy => State.Current.EqualsAny(AppState.ApplicationNotStarted, AppState.ApplicationLoading, AppState.ApplicationUnloading, AppState.CaseLoading, AppState.CaseUnloading);
    public bool IsStarted => State.Current != AppState.ApplicationNotStarted;
    public bool IsStartingUp => State.Current == AppState.ApplicationLoading;
    public bool IsShuttingDown => State.Current == AppState.ApplicationUnloading;
    public IMainThreadDispatcher MainThreadDispatcher => _mainThreadDispatcher.Value;
    public IAppSettings AppSettings => _appSettings.Value;
    public IPaths Paths => _paths.Value;

    public LicenseStatus LicenseStatus
    { 
        get => _licenseStatus;
        protected set
        {
            LicenseStatus oldValue = default;
            // When Notifier.SetProperty reports no change, no notifications are raised; otherwise
            // IsLicensed is announced too, since it is derived from this value.
            if (!Notifier.SetProperty(ref _licenseStatus, value, ref oldValue, true))
                return;

            OnPropertyChanged(nameof(IsLicensed));
            OnPropertyChanged(nameof(LicenseStatus));
        }
    }

    public bool IsLicensed => LicenseStatus.IsActive();
    public ServerStatus ServerStatus { get; private set; }

    /// <summary>
    /// Returns true only when the file deserializes to a non-null Help list and the help directory
    /// accepts it; read and parse exceptions propagate to RefreshHelp's catch, which then skips the
    /// bundled fallback.
    /// </summary>
    private bool LoadHelpTopicsFromFile(string helpFilePath)
    {
        var serializer = new JsonSerializer();
        string json = File.ReadAllText(helpFilePath);
        var helpTopics = serializer.DeserializeObject<HelpConfig>(json)?.Help;

        if (helpTopics is not null)
        {
            try
            {
                _help.Value.SetHelpTopics(helpTopics);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to set help directory.", LogAspect.Data, ex.ToString());
            }
        }

        return false;
    }

    /// <summary>
    /// Startup uses the first two values and CaseNotLoaded, Shutdown sets ApplicationUnloading, and
    /// IsBusy also counts CaseLoading and CaseUnloading as busy.
    /// </summary>
    private enum AppState
    {
        ApplicationNotStarted = 0,
        ApplicationLoading = 1,
        ApplicationUnloading = 2,
        CaseNotLoaded = 3,
        CaseLoading = 4,
        CaseLoaded = 5,
        CaseUnloading = 6
    }

    /// <summary>
    /// Adapts the messenger's handler signature; the sender, message and token are not used.
    /// </summary>
    private Task HandleLicenseStatusChanged(object a, LicenseStatusChangedMessage message, CancellationToken token)
    {
        return OnLicenseStatusChanged();
    }

    private Task HandleMainViewReady(object a, MainViewReadyMessage message, CancellationToken token)
    {
        return OnMainViewReady();
    }

    /// <summary>
    /// The constructor subscribes this, so the first state change is what resolves CommandManager;
    /// the four raised properties are all derived from the state.
    /// </summary>
    private void HandleStateChanged(object? sender, EventArgs e)
    {
        CommandManager.InvalidateAll();

        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(IsStarted));
        OnPropertyChanged(nameof(IsStartingUp));
        OnPropertyChanged(nameof(IsShuttingDown));
    }

    /// <summary>
    /// Runs on the timer's thread-pool thread every 2.5 seconds; the CPU check runs before the
    /// overridable hook.
    /// </summary>
    private void HandleHeartbeatIntervalElapsed(object? sender, ElapsedEventArgs e)
    {
        CheckCpuLoad();
        OnHeartbeat();
    }

    // States the telemetry the way a support request needs it: which of the
    // categorized streams are permitted, and whether error reporting was initialized.
    private static string DescribeTelemetry()
    {
        if (Globals.LaunchOptions.IsTelemetryDisabled)
            return "disabled by " + "--no-telemetry";

        var permitted = new List<string>(3);

        if (Globals.HasFeature_Telemetry_Diagnostic)
            permitted.Add("diagnostic");

        if (Globals.HasFeature_Telemetry_ErrorReporting)
            permitted.Add("error reporting");

        if (Globals.HasFeature_Telemetry_Feedback)
            permitted.Add("feedback");

        var sender = DiagnosticsBootstrapper.IsInitialized
            ? "Sentry initialized"
            : "Sentry not initialized";

        return permitted.Count == 0
            ? "off (" + sender + ")"
            : string.Join(", ", permitted) + " (" + sender + ")";
    }

    // When the sustained-high-CPU gate holds and then releases, logs what the app
    // was doing — the work list, thread pool and GC state — so an analyst can tie
    // the spike to work OblaRo asked for. The normal state costs only the gate:
    // no process refresh, no log.
    private void CheckCpuLoad()
    {
        try
        {
            // Cached for the heartbeat's lifetime; refreshed only when load is high.
            _thisProcess ??= Process.GetCurrentProcess();

            // Passes the cumulative CPU time with a UTC timestamp; a null report means there is
            // nothing to log on this tick.
            var report = _cpuLoad.Sample(_thisProcess.TotalProcessorTime, DateTime.UtcNow);
            if (report == null)
                return;

            if (!report.IsHigh)
            {
                Log.Info($"CPU load back to normal: {report.MachinePercent:N0}% of the machine " +
                    $"after {report.SustainedFor.TotalSeconds:N0} s of high load.",
                    LogAspect.ThreadPool);
                return;
            }

            // Refresh discards the Process object's cached snapshot, so thread count and private
            // memory below are current.
            _thisProcess.Refresh();

            // Each work item is named by its title, or failing that its token source name; blank
            // names are dropped, duplicates removed, and at most 10 kept.
            var work = WorkList.GetWork(includeActive: true, includeInactive: false)
                .Select(w => !string.IsNullOrWhiteSpace(w.Title) ? w.Title : w.ExecutionTokenSource?.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .Take(10)
                .ToList();

            // Shifting right by 20 gives whole mebibytes, e.g. 157,286,400 bytes becomes 150 MB.
            Log.Info($"High CPU load: {report.MachinePercent:N0}% of the machine ({report.CoresBusy:N1} cores) " +
                $"for {report.SustainedFor.TotalSeconds:N0} s. " +
                $"Threads {_thisProcess.Threads.Count} (pool {ThreadPool.ThreadCount}, " +
                $"pending {ThreadPool.PendingWorkItemCount}); " +
                $"GC gen0/1/2 {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}; " +
                $"managed {GC.GetTotalMemory(false) >> 20} MB, " +
                $"private {_thisProcess.PrivateMemorySize64 >> 20} MB. " +
                $"Active work: {(work.Count == 0 ? "none" : string.Join(", ", work))}",
                LogAspect.ThreadPool);
        }
        catch (Exception) { }  // process information can be unavailable; never let diagnostics throw
    }

    private void HandleAppSettingsFeatureFlagsChanged(object? sender, EventArgs e)
    {
        OnFeatureFlagsChanged();
    }

    private void HandleAppSettingsGraphicsBackendChanged(object? sender, EventArgs e)
    {
        // Copies the chosen graphics backend into the static default; called once after settings
        // load and again on each change.
        GlBackendSelection.Default = AppSettings.UserInterface.GraphicsBackend;
    }

    private void HandleAppSettingsMeasureGpuTimeChanged(object? sender, EventArgs e)
    {
        // Copies the GPU timing setting into the static GpuTiming setting; called once after
        // settings load and again on each change.
        GpuTiming.Setting = AppSettings.Diagnostics.MeasureGpuTime;
    }
}
