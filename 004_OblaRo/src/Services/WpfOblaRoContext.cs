using System;
using Autofac;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Themes;
using OblaRo.Threading;
using OblaRo.Utils;
using OblaRo.ViewModels;
using OblaRo.Views;
using OblaRo.Win32;
using Infragistics.Windows.DockManager;
using SkiaSharp;

using Point = System.Windows.Point;
using Size = System.Windows.Size;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace OblaRo.Services;

using Application = System.Windows.Application;

/// <summary>The WPF platform implementation of the application context.</summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IWpfOblaRoContext), typeof(IOblaRoContext), typeof(IAppContext))]
public partial class WpfOblaRoContext : OblaRoContext, IWpfOblaRoContext
{
    private const int DwmECompositionDisabled = -2144980991;

    private static readonly TimeSpan StartupWorkspaceLoadTimeout = TimeSpan.FromSeconds(20);
    private static readonly string[] PenStackFrames = { "Penimc", "PenThreadWorker", "PenContext", "StylusWisp" };

    /// <summary>
    /// An int so that Interlocked can flip it. It is static, so the flag applies once per process.
    /// </summary>
    private static int _liveDockSplittersEnabled;

    private readonly Lazy<IFileBrowserViewModel> _fileBrowserModel;
    private readonly Lazy<ISplashScreenViewModel> _splashScreenModel;

    private bool _isDisplaysInvalidated;
    private DisplayRenderWatchdog? _displayRenderWatchdog;
    private DispatcherTimer? _displayRenderWatchdogTimer;

    // Non-null once the start-up splash window has been adopted by this context.
    private SplashScreenView? _startupSplash;

    public WpfOblaRoContext(Lazy<IFileBrowserViewModel> fileBrowserModel, Func<IMainViewModel> mainModel,
        Lazy<IAppSettings> appSettings, Lazy<IMessenger> messenger, Lazy<IWorkList> workList,
        Lazy<ICommandManager> commandManager, Lazy<IFileManager> fileManager, Lazy<IKeyHookService> keyHookService,
        Lazy<ILicenseService> licenseService, Lazy<ILogger> logger, Lazy<ISystemInfo> systemInfo,
        Lazy<INavigationService> navigationService, Lazy<IPaths> paths, Lazy<ISplashScreenViewModel> splashScreenModel,
        Lazy<ILicenseActivationViewModel> licenseActivationModel, Lazy<IMainThreadDispatcher> mainThreadDispatcher,
        Lazy<ISignatureValidator> signatureValidator, Lazy<ICaseProvider> caseProvider, Lazy<IHelpDirectory> help,
        Lazy<IAppDiagnostics> diag, Lazy<IUpdatesService> updates)
        : base(mainModel, appSettings, messenger, workList, commandManager, fileManager, keyHookService, licenseService,
            logger, systemInfo, navigationService, paths, licenseActivationModel, mainThreadDispatcher,
            signatureValidator, caseProvider, help, diag, updates)
    {
        // A singleton registration is expected, and the last instance constructed becomes
        // Instance.
        Instance = this;
        IWpfOblaRoContext.Current = this;

        RegisterAssembly<WpfOblaRoContext>(); // Register this assembly.

        _fileBrowserModel = fileBrowserModel;
        _splashScreenModel = splashScreenModel;
    }

    protected ISplashScreenViewModel? SplashScreenModel => _splashScreenModel?.Value;
    protected IFileBrowserViewModel FileBrowserModel => _fileBrowserModel.Value;
    public MainView? MainView { get; set; }
    public static WpfOblaRoContext? Instance { get; private set; }
    public ICommandManager CommandManager => base.CommandManager;

    /// <summary>Applies the current theme's style overrides to a the specified window.</summary>
    /// <typeparam name="TView">A type that implements <see cref="Window" /> and <see cref="IWpfWindowView" />.</typeparam>
    /// <param name="view">The window view.</param>
    public virtual void SetViewStyles<TView>(TView view)
        where TView : Window, IWpfWindowView
    {
        // Do nothing....
    }

    /// <summary>Notifies window that its `SourceInitialized` event has been raised.</summary>
    /// <param name="window">The window.</param>
    public virtual void OnWindowSourceInitialized(Window window)
    {
        // Do nothing....
    }

    /// <summary>Notifies window that its caption area has been double-clicked.</summary>
    /// <param name="window">The window.</param>
    /// <returns>
    /// <see langword="true" /> if the double-click should not be handled further; otherwise
    /// <see langword="false" />.
    /// </returns>
    public virtual bool HandleWindowCaptionDoubleClick(Window window)
    {
        return false;
    }

    /// <summary>Gets the specified window's position.</summary>
    /// <param name="window">The window.</param>
    /// <returns>The window location.</returns>
    public virtual Point? GetWindowPosition(Window window)
    {
        var left = window.Left;
        var top = window.Top;

        // WPF leaves Left and Top as NaN until a position is set, and that case returns null.
        return double.IsNaN(left) || double.IsNaN(top) ? default(Point?) : new Point(left, top);
    }

    /// <summary>Sets the specified window's position.</summary>
    /// <param name="window">The window.</param>
    /// <param name="position">The position.</param>
    public virtual void SetWindowPosition(Window window, Point position)
    {
        window.Left = position.X;
        window.Top = position.Y;
    }

    /// <summary>Sets the specified window's size.</summary>
    /// <param name="window">The window.</param>
    /// <param name="size">The size.</param>
    public virtual void SetWindowSize(Window window, Size size)
    {
        window.Width = size.Width;
        window.Height = size.Height;
    }

    /// <summary>Guards the specified window to maintain its position when restored to its regular size.</summary>
    /// <param name="window">The window.</param>
    public virtual void GuardWindowRestorePosition(Window window)
    {
        // Nothing to do...
    }

    /// <summary>Sets the specified window's background color.</summary>
    /// <param name="window">The window.</param>
    /// <param name="color">The color.</param>
    public virtual void SetWindowBackground(Window window, System.Windows.Media.Color color)
    {
        window.Background = new SolidColorBrush(color);
    }

    /// <summary>Disables the specified window while the specified dialog is open.</summary>
    /// <param name="window">The window.</param>
    /// <param name="dialog">The dialog.</param>
    /// <returns>An <see cref="IDisposable" />.</returns>
    public virtual IDisposable? BlockWindowInput(Window window, Window dialog)
    {
        // Callers get null on non-Windows runtimes and must allow for it.
        if (!Globals.IsPlatformRuntimeWindows)
        {
            return null;
        }

        // The handle is zero if the window has no HWND yet.
        var hwnd = new WindowInteropHelper(window).Handle;

        User32.EnableWindow(hwnd, false);

        // Disposing the returned object re-enables the same handle that was captured here.
        return new DeferredAction(() => { User32.EnableWindow(hwnd, true); });
    }

    /// <summary>Returns <see langword="true" /> if the specified window is actively displayed.</summary>
    /// <param name="window">The window.</param>
    public virtual bool IsWindowActive(Window window)
    {
        return window.IsActive;
    }

    /// <summary>Binds the main view and its window event handlers to this context.</summary>
    /// <param name="main">The main view.</param>
    protected virtual void BindMainView(MainView main)
    {
        Guard.IsNotNull(main);

        MainView = main;
        main.SizeChanged += HandleMainViewSizeChanged;
        main.StateChanged += HandleMainViewStateChanged;
        main.LocationChanged += HandleMainViewLocationChanged;

        // This class handler covers every Window in the process. UnbindMainView does not remove
        // it, and each call to BindMainView adds another one.
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseMoveEvent,
            new RoutedEventHandler(HandleMouseMove));
    }

    /// <summary>Unbinds the main view and its window event handlers from this context.</summary>
    /// <param name="main">The main view.</param>
    protected virtual void UnbindMainView(MainView main)
    {
        Guard.IsNotNull(main);

        main.SizeChanged -= HandleMainViewSizeChanged;
        main.StateChanged -= HandleMainViewStateChanged;
        main.LocationChanged -= HandleMainViewLocationChanged;

        MainView = null;
    }

    /// <summary>Handles the main view's creation when the Loaded event is raised.</summary>
    /// <returns>A <see cref="Task" />.</returns>
    protected override async Task OnMainViewReady()
    {
        // Application.MainWindow must be set on the dispatcher thread.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // There should only ever be one main window...
            Application.Current.MainWindow = WindowHelper.FindMainWindow();
        });

        // Start-up fails here if no window was found or the window found is not a MainView.
        if (Application.Current.MainWindow is not MainView main)
        {
            throw new InvalidOperationException("Main window failed to load."); // Guard.
        }

        // Find the start-up splash and hand control of it to the context's view-model.
        await Application.Current.Dispatcher.InvokeAsync(AttachStartupSplash);

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Bind context properties to the main view...
            BindMainView(main);
        });

        // Screen readers hear the app's notifications and announcements from here on.
        UiaAnnouncer.Start(AppMessenger);

        // Restore main window position after it has been fully initialized...
        await RestoreMainViewPositionAsync();

        await OpenStartupWorkspaceAsync();
    }

    /// <summary>Opens the user's workspace (or the default one) within <see cref="StartupWorkspaceLoadTimeout" />; shows the default panes when none loaded.</summary>
    /// <returns>A <see cref="Task" />.</returns>
    private async Task OpenStartupWorkspaceAsync()
    {
        var open = CommandManager.Commands.OpenUserWorkspace.Execute();

        if (await Task.WhenAny(open, Task.Delay(StartupWorkspaceLoadTimeout)) != open)
        {
            Log.Warning($"The user workspace did not load within {StartupWorkspaceLoadTimeout.TotalSeconds:0} s.");
        }

        // A workspace that loaded is the current one.
        if (string.IsNullOrEmpty(NavigationService.Workspaces.Current))
        {
            NavigationService.Show(NavigationService.MediaBar).HandleFaulted();
            NavigationService.Show(NavigationService.Presentation.Viewer).HandleFaulted();
        }
    }

    /// <summary>Restores the main view's saved maximized state once it is fully initialized; the platform contexts place its bounds as they bind it.</summary>
    /// <returns>A <see cref="Task" />.</returns>
    protected virtual async Task RestoreMainViewPositionAsync()
    {
        var main = MainView;

        if (main is null || Globals.UserInterfaceState.MainWindow is not { IsMaximized: true })
        {
            return;
        }

        await Application.Current.Dispatcher.InvokeAsync(() => main.WindowState = WindowState.Maximized);
    }

    /// <summary>Marks the displays for a refresh on the next heartbeat and restarts the render watchdog's budget.</summary>
    private void HandleSystemEventsDisplaySettingsChanged(object? sender, EventArgs e)
    {
        _isDisplaysInvalidated = true;

        _displayRenderWatchdog?.OnDisplaySettingsChanged();
    }

    /// <summary>Adopts the start-up splash window, if one is open.</summary>
    /// <returns><see langword="true" /> if there was a splash to adopt.</returns>
    private bool AttachStartupSplash()
    {
        // The ViewModel check stops a splash that was already adopted from being picked up again,
        // because adopting it assigns a ViewModel.
        var splash = Application.Current.Windows.OfType<SplashScreenView>()
            .FirstOrDefault(s => s.IsStartupWindow && s.IsLoaded && s.ViewModel is null);

        if (splash is null)
        {
            return false;
        }

        _startupSplash = splash;

        // Adopted before the view-model is assigned.
        var presenter = AppContainer.Current?.Resolve<ViewPresenter>();

        // When no presenter resolves, the splash still gets its view-model but is neither adopted
        // nor owned.
        presenter?.AdoptWindow(splash);

        splash.ViewModel = SplashScreenModel;

        presenter?.OwnWindow(splash, true);

        // Stop ShutdownMode=OnMainWindowClose from shutting the host down when
        // splash closes, which is normal behavior for the last start-up window.
        splash.IsStartupWindow = false;

        return true;
    }

    /// <summary>Handles <em>pre</em> start-up sequence.</summary>
    /// <returns>A <see cref="Task" />.</returns>
    protected override async Task OnStartingUp()
    {
        // Registered before the base start-up, which builds the main view and its dock splitters.
        EnableLiveDockSplitters();

        AppDomain.CurrentDomain.UnhandledException += HandleAppDomainUnhandledException;

        Application.Current.Dispatcher.Invoke(() =>
        {
            Application.Current.DispatcherUnhandledException += HandleDispatcherUnhandledException;

            ResetMenuAlignment();
        });

        await base.OnStartingUp();

        // The settings are loaded now: follow their hardware acceleration and apply it once.
        AppSettings.UserInterface.HardwareAccelerationChanged += HandleSettingsHardwareAccelerationChanged;
        Application.Current.Dispatcher.Invoke(UpdateProcessRenderMode);

        // Warm the PDF toolkit and the Skia rasterization path off the UI thread, then load the file browser
        // and the default fonts.
        await Task.Run(async () =>
        {
            ((ICanvasContext)NavigationService.Presentation).MediaContext.PdfToolkit.WarmUp();

            // Creating a small pixel-less surface loads and initialises Skia on this background
            // thread, ahead of the first real draw.
            using (SKSurface.CreateNull(10, 10))
            {
            }

            await FileBrowserModel.Reload();

            SkiaFontManager.RegisterDefaultFonts(Paths);
        });

        // Runs on the UI thread, so the DispatcherTimer created by the watchdog is tied to the UI
        // dispatcher.
        Application.Current.Dispatcher.Invoke(() =>
        {
            SystemEvents.DisplaySettingsChanged += HandleSystemEventsDisplaySettingsChanged;

            StartDisplayRenderWatchdog();
        });
    }

    /// <summary>Handles <em>start-up</em> sequence.</summary>
    /// <returns>A <see cref="Task" />.</returns>
    protected override async Task OnStartup()
    {
        // Base start-up begins here, but the dispatcher work below awaits it first, so workspaces
        // are refreshed only after base start-up completes.
        var startupTask = base.OnStartup();

        // InvokeAsync with an async lambda yields a DispatcherOperation<Task>, so this await only
        // returns the inner task. The workspace refresh is still running until that task is
        // awaited below.
        var workspacesTask = await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            await startupTask;

            // Need to refresh custom workspaces for media...
            await NavigationService.Workspaces.RefreshCustomWorkspaces();

            // Reset UI scale to force toolbars to recalculate their size based on the active screen's DPI.
            var viewerScale = AppSettings.Presentation.ViewerToolbarSettings.UIScale;
            var presentationScale = AppSettings.Presentation.PresentationToolbarSettings.UIScale;

            // Sets a scale that differs from the current one, so the toolbars see a real change
            // and lay out again. For example, 1.0 becomes 1.001 and then goes back to 1.0 after
            // the delay.
            AppSettings.Presentation.ViewerToolbarSettings.UIScale = viewerScale * 1.001f;
            AppSettings.Presentation.PresentationToolbarSettings.UIScale = presentationScale * 1.001f;

            // Gives layout time to apply the nudged scale before the original value is restored.
            // Awaiting here does not block the UI thread.
            await Task.Delay(500);

            AppSettings.Presentation.ViewerToolbarSettings.UIScale = viewerScale;
            AppSettings.Presentation.PresentationToolbarSettings.UIScale = presentationScale;
        });

        // Waits for the whole UI-thread sequence, including the toolbar scale reset, before
        // start-up continues.
        await workspacesTask;
    }

    /// <summary>Makes the dock manager's splitters resize their panes live instead of showing a drag preview.</summary>
    private void EnableLiveDockSplitters()
    {
        // Makes this a one-shot per process. OverrideMetadata throws if it is called twice for the
        // same type. The flag stays set even when enabling fails, so there is no retry.
        if (Interlocked.Exchange(ref _liveDockSplittersEnabled, 1) != 0)
        {
            return;
        }

        try
        {
            // The field is looked up by reflection. If it is absent or not a bool property, the
            // splitters keep their default preview.
            var showsPreviewProperty = typeof(PaneSplitter)
                .GetField("ShowsPreviewProperty", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(null) as DependencyProperty;

            if (showsPreviewProperty is null || showsPreviewProperty.PropertyType != typeof(bool))
            {
                Log.Warning("PaneSplitter.ShowsPreview not found; dock splitters keep the drag preview");
                return;
            }

            foreach (var splitterType in new[]
                     {
                         typeof(SplitPaneSplitter), typeof(DockedPaneSplitter), typeof(UnpinnedTabFlyoutSplitter)
                     })
            {
                // Overrides only these three splitter types, process-wide. Any exception is logged
                // by the catch below.
                showsPreviewProperty.OverrideMetadata(splitterType, new FrameworkPropertyMetadata(false));
            }
        }
        catch (Exception ex)
        {
            Log.Warning("Could not enable live dock splitters: " + ex.Message);
        }
    }

    /// <summary>Handles <em>shutting down</em> sequence.</summary>
    /// <returns>A <see cref="Task" />.</returns>
    protected override async Task OnShuttingDown()
    {
        var main = MainView;

        if (main is not null)
        {
            // Must run before UnbindMainView, because SaveMainViewPosition reads MainView and
            // unbinding sets it to null.
            SaveMainViewPosition();

            UnbindMainView(main);
        }

        // Copies the active theme into the state before it is written, so the file records it.
        Globals.UserInterfaceState.ThemeId = ThemeManager.ThemeId;

        UserInterfaceFile.Write(OblaRo.IO.Paths.DefaultUserInterfaceFile, Globals.UserInterfaceState);

        SystemEvents.DisplaySettingsChanged -= HandleSystemEventsDisplaySettingsChanged;

        StopDisplayRenderWatchdog();

        // Base shutdown runs last, after the UI state is saved and the display hooks are removed.
        await base.OnShuttingDown();
    }

    /// <summary>Handles <em>shutdown</em> sequence.</summary>
    protected override void OnShutdown(bool userInitiatedShutdown)
    {
        OblaRo.Notifier.Shutdown();

        // Shut down WPF message dispatchers to allow other threads to exit...
        WpfDispatcher.ShutdownAll();

        // Need to do this, or main UI will linger if it is still visible...

        if (userInitiatedShutdown)
        {
            Log.Info("Application shutdown.");

            // Application.Shutdown is called only for a user-initiated shutdown.
            Application.Current.Shutdown();
        }
    }

    /// <summary>Handles periodic "heartbeat" while application is running.</summary>
    protected override void OnHeartbeat()
    {
        base.OnHeartbeat();

        // Need to refresh display information after a brief period of inactivity...
        if (_isDisplaysInvalidated)
        {
            // The flag is cleared before the refresh is scheduled, so later heartbeats do not
            // queue duplicate refreshes.
            _isDisplaysInvalidated = false;

            Task.Run(async () =>
            {
                // The short wait lets a burst of display changes settle before displays are
                // re-read.
                await Task.Delay(500);

                SystemInfo.RefreshDisplays();
            });
        }
    }

    /// <summary>Resets global menu alignment to fix graphical bug with context menus and context toolbars.</summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types")]
    private static void ResetMenuAlignment()
    {
        try
        {
            var menuDropAlignmentField =
                typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);

            void DisableMenuAlignment()
            {
                // Writes the field only while the system reports true. The subscription below
                // reapplies this after any SystemParameters change.
                if (SystemParameters.MenuDropAlignment && menuDropAlignmentField is not null)
                {
                    menuDropAlignmentField.SetValue(null, false);
                }
            }

            DisableMenuAlignment();

            SystemParameters.StaticPropertyChanged += (sender, e) => { DisableMenuAlignment(); };
        }
        catch (Exception ex)
        {
            Log.Info("Failed setting menu alignment: " + ex.Message);
        }
    }

    /// <summary>Updates the application level <see cref="RenderOptions.ProcessRenderMode" /> property.</summary>
    protected virtual void UpdateProcessRenderMode()
    {
        if (Globals.Platform.Runtime.IsMicrosoftWpf)
        {
            if (AppSettings.UserInterface.IsHardwareAccelerationDisabled)
            {
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }
            else
            {
                RenderOptions.ProcessRenderMode = RenderMode.Default;
            }
        }
    }

    protected virtual void SaveMainViewPosition()
    {
        try
        {
            var main = MainView;

            if (main is null)
            {
                return;
            }

            var isMaximized = main.WindowState == WindowState.Maximized;
            var window = Globals.UserInterfaceState.MainWindow;

            if (main.WindowState != WindowState.Normal)
            {
                // Maximized (or minimized): keep the restore rectangle from the last normal
                // position so un-maximize lands where it was. Only the maximized flag changes.
                if (window is not null)
                {
                    // When no placement has been saved yet, nothing is stored for a maximized or
                    // minimized window.
                    Globals.UserInterfaceState.MainWindow = window with { IsMaximized = isMaximized };
                }

                return;
            }

            // Only the Normal state reaches this point, so the stored rectangle is always a
            // restore rectangle.
            var bounds = main.GetWindowBounds();

            // Empty bounds are skipped so that a window not yet laid out cannot overwrite the
            // saved placement.
            if (bounds.IsEmpty)
            {
                return;
            }

            Globals.UserInterfaceState.MainWindow = WindowPlacement.From(bounds, isMaximized);
        }
        catch (Exception ex)
        {
            ex.Handle();
        }
    }

    private void HandleAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            // A terminating exception is not logged here. Only non-fatal ones are reported.
            if (e.IsTerminating)
            {
                return;
            }

            switch (e.ExceptionObject)
            {
                case Exception ex:
                    HandleUnhandledException(ex);
                    break;
                case string message:
                    // .NET can surface an error string directly on AppDomain.UnhandledException.
                    Log.Error(message);
                    break;
                default:
                    // Falls back to the event args' own text when the object is null or its text
                    // is blank.
                    if (e.ExceptionObject is not null && !string.IsNullOrWhiteSpace(e.ExceptionObject.ToString()))
                    {
                        Log.Error(e.ExceptionObject.ToString()!);
                    }
                    else
                    {
                        Log.Error(e.ToString());
                    }

                    break;
            }
        }
        catch (Exception ex)
        {
            ex.Handle(suppressDialog: true);
        }
    }

    private void HandleDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        if (HandleUnhandledException(e.Exception))
        {
            e.Handled = true;
        }
    }

    private void HandleSettingsHardwareAccelerationChanged(object? sender, EventArgs e)
    {
        UpdateProcessRenderMode();
    }

    private void HandleMouseMove(object sender, RoutedEventArgs e)
    {
        // The cast holds because the handler is registered only for PreviewMouseMoveEvent, which
        // carries MouseEventArgs.
        var args = (MouseEventArgs)e;

        if (args.LeftButton == MouseButtonState.Pressed || args.RightButton == MouseButtonState.Pressed)
        {
            // Button down is a continuing drag - leave the cursor alone.
        }
        else if (Mouse.OverrideCursor is not null)
        {
            // No button is held, so clear any cursor override left behind.
            Mouse.OverrideCursor = null;
        }
    }

    private void HandleMainViewStateChanged(object? sender, EventArgs e)
    {
        SaveMainViewPosition();
    }

    private void HandleMainViewLocationChanged(object? sender, EventArgs e)
    {
        SaveMainViewPosition();
    }

    private void HandleMainViewSizeChanged(object sender, SizeChangedEventArgs e)
    {
        SaveMainViewPosition();
    }

    /// <summary>Logs the specified unhandled exception, ignoring known harmless framework failures.</summary>
    /// <param name="ex">The exception.</param>
    /// <returns><see langword="true" /> if the exception has been handled.</returns>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types")]
    private static bool HandleUnhandledException(Exception ex)
    {
        try
        {
            // Cancellations count as handled and are not logged.
            if (ex is OperationCanceledException)
            {
                return true;
            }

            // The dock manager's drag preview can fail to be re-parented while a pane is dragged.
            if (ex is InvalidOperationException && ex.Message.Contains("already parented") &&
                ((ex.StackTrace?.Contains("DragManager.ShowDropPreview") ?? false) ||
                 (ex.StackTrace?.Contains("DragManager.ShowGlobalIndicators") ?? false)))
            {
                return true;
            }

            if (IsCompositorRestartException(ex))
            {
                ex.Handle(suppressDialog: true);
                return true;
            }

            if (IsPenStackComException(ex))
            {
                ex.Handle(suppressDialog: true);
                return true;
            }

            // These cases are swallowed only while a debugger is attached. Otherwise they are
            // passed to Handle like any other exception.
            if (Guard.IsDebuggerAttached)
            {
                switch (ex)
                {
                    case ResourceReferenceKeyNotFoundException:
                        return true;
                    case InvalidOperationException when ex.Message.StartsWith("The visual tree has been changed"):
                        return true;
                    case Win32Exception win32Exception
                        when win32Exception.HResult == -2147467259 &&
                             win32Exception.Message == "The parameter is incorrect":
                        return true;
                }
            }

            ex.Handle();
        }
        catch (Exception handlerException)
        {
            handlerException.Handle(suppressDialog: true);
        }

        // Every path returns true, so the dispatcher always marks UI exceptions handled and the
        // message loop keeps running.
        return true;
    }

    /// <summary>Returns <see langword="true" /> if the exception was raised by window chrome while the compositor restarted.</summary>
    /// <param name="ex">The exception.</param>
    internal static bool IsCompositorRestartException(Exception ex)
    {
        // All three conditions must hold. A COM error with this HResult that was raised outside
        // WindowChromeWorker is not matched.
        return ex is COMException && ex.HResult == DwmECompositionDisabled &&
               (ex.StackTrace?.Contains("WindowChromeWorker") ?? false);
    }

    /// <summary>Returns <see langword="true" /> if the exception is a COM failure raised by the WPF pen stack.</summary>
    /// <param name="ex">The exception.</param>
    internal static bool IsPenStackComException(Exception ex)
    {
        // Matches when any name in PenStackFrames appears anywhere in the stack trace as a
        // substring.
        return ex is COMException && ex.StackTrace is { } stackTrace && PenStackFrames.Any(stackTrace.Contains);
    }

    // =====================================================================
    // COMPOSITOR RECOVERY - DISPLAY CHANGES (WPF WINDOW REPAINT)
    // =====================================================================

    /// <summary>Starts the compositor-loss watchdog.</summary>
    /// <remarks>
    /// <para>CALLED FROM: <see cref="OnStartingUp" />.</para>
    /// </remarks>
    private void StartDisplayRenderWatchdog()
    {
        // Only one watchdog exists at a time. Repeated calls, and platforms other than Windows
        // WPF, do nothing.
        if (!OperatingSystem.IsWindows() || !Globals.Platform.Runtime.IsMicrosoftWpf ||
            _displayRenderWatchdog is not null)
        {
            return;
        }

        // The timer is dispatcher backed, so it only runs on the message loop and
        // never needs to cross threads.
        var timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = DisplayRenderWatchdog.DefaultInterval
        };

        var watchdog = new DisplayRenderWatchdog(
            getTier: () => RenderCapability.Tier >> 16,
            getDisplayCount: () => User32.GetSystemMetrics(80), // SM_CMONITORS
            nudge: WpfOblaRoContext.NudgeWindowsForRepaint,
            setTimerRunning: running => timer.IsEnabled = running,
            30);

        timer.Tick += (_, _) => { watchdog.Tick(); };

        RenderCapability.TierChanged += HandleRenderTierChanged;

        _displayRenderWatchdogTimer = timer;
        _displayRenderWatchdog = watchdog;

        watchdog.Start();
    }

    /// <summary>Stops the display watchdog. Called from <see cref="OnShuttingDown" />.</summary>
    private void StopDisplayRenderWatchdog()
    {
        if (_displayRenderWatchdog is null)
        {
            return;
        }

        // Unsubscribes before disposing, so tier changes cannot reach a disposed watchdog.
        RenderCapability.TierChanged -= HandleRenderTierChanged;

        _displayRenderWatchdog.Dispose();
        _displayRenderWatchdog = null;

        // The timer is stopped after the watchdog is disposed and the field is cleared, so a later
        // start can create a fresh pair.
        _displayRenderWatchdogTimer?.Stop();
        _displayRenderWatchdogTimer = null;
    }

    private void HandleRenderTierChanged(object? sender, EventArgs e)
    {
        _displayRenderWatchdog?.OnTierChanged();
    }

    /// <summary>
    /// Makes every visible top-level WPF window re-present now that the compositor channel is rebuilt.
    /// </summary>
    /// <returns>The number of windows nudged.</returns>
    /// <remarks>
    /// Each window is sent a <c>WM_SIZE</c> for its current client size and then invalidated.
    /// </remarks>
    private static int NudgeWindowsForRepaint()
    {
        var repainted = 0;

        foreach (var source in PresentationSource.CurrentSources.OfType<HwndSource>())
        {
            var handle = source.Handle;

            // Skips handles that are zero, disposed, hidden or minimized, and any window whose
            // client rectangle cannot be read.
            if (handle == IntPtr.Zero || source.IsDisposed || !User32.IsWindowVisible(handle) ||
                User32.IsIconic(handle) || !User32.GetClientRect(handle, out var rect))
            {
                continue;
            }

            // A client rectangle starts at 0,0, so its right and bottom edges are the width and
            // height.
            var width = rect.Right - rect.Left;
            var height = rect.Bottom - rect.Top;

            // SIZE_MAXIMIZED for a zoomed window, otherwise SIZE_RESTORED.
            var wParam = User32.IsZoomed(handle) ? 2 : 0;
            // Packs the client size as WM_SIZE expects, with height in the high word and width in
            // the low word, each masked to 16 bits. For a 1920 x 1080 client area, (1080 << 16) |
            // 1920 gives 0x04380780.
            var lParam = (nint)(((height & 0xFFFF) << 16) | (width & 0xFFFF));

            // Sends WM_SIZE for the unchanged client size, so the window re-lays out and
            // re-presents without moving or resizing.
            User32.SendMessage(handle, Constants.WM.SIZE, wParam, lParam);
            // A null rectangle invalidates the whole client area, and false leaves the background
            // unerased.
            User32.InvalidateRect(handle, IntPtr.Zero, false);

            repainted++;
        }

        return repainted;
    }
}
