/*
 * Adapts the shared WPF-based application context to macOS. It reaches from each WPF window to the
 * Avalonia window behind it and, where a native handle exists, to the native window through the
 * interop helper. Views are styled and placed as they are created: SetViewStyles and
 * OnWindowSourceInitialized attach the native menu bar, set chrome hints, restore the main window
 * from its saved placement and center the startup splash over it, and SaveMainViewPosition writes
 * that placement back in monitor pixels. The native menu bar is built from the command manager's
 * commands, refreshes its dynamic submenus as they open, and is rebuilt and reapplied when the
 * native side replaces it. Window position, size, background, activity and modal input blocking go
 * to the Avalonia or native window, with the base class used when no Avalonia window is found.
 */
using System.Windows;
using System.Windows.Input;
using Avalonia.Platform;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics.Rendering;
using OblaRo.Views;

namespace OblaRo.Services;

/// <summary>
/// Provides a service for sharing application-wide information and services, specific
/// to macOS.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IMacOblaRoContext), typeof(IOblaRoContext), typeof(IAppContext))]
public class MacOblaRoContext : WpfOblaRoContext, IMacOblaRoContext
{
    /// <summary>
    /// Every dependency except interop is forwarded to the base class. The theme manager and plugin
    /// registry stay lazy and are resolved through .Value only where traffic lights, the View menu
    /// or plugin reports read them. The body also writes process-wide Globals and static hooks, so
    /// building this context changes behaviour for every window created afterwards.
    /// </summary>
    public MacOblaRoContext(
        Lazy<IFileBrowserViewModel> fileBrowserModel,
        Func<IMainViewModel> mainModel,
        Lazy<IAppSettings> appSettings,
        Lazy<IMessenger> messenger,
        Lazy<IWorkList> workList,
        Lazy<ICommandManager> commandManager,
        Lazy<IFileManager> fileManager,
        Lazy<IKeyHookService> keyHookService,
        Lazy<ILicenseService> licenseService,
        Lazy<ILogger> logger,
        Lazy<ISystemInfo> systemInfo,
        Lazy<INavigationService> navigationService,
        Lazy<IPaths> paths,
        Lazy<ISplashScreenViewModel> splashScreenModel,
        Lazy<ILicenseActivationViewModel> licenseActivationModel,
        Lazy<IMainThreadDispatcher> mainThreadDispatcher,
        Lazy<ISignatureValidator> signatureValidator,
        Lazy<ICaseProvider> caseProvider,
        Lazy<IHelpDirectory> help,
        Lazy<IAppDiagnostics> diag,
        Lazy<IUpdatesService> updates,
        IInteropHelper interop,
        Lazy<Themes.IThemeManager> themeManager,
        Lazy<IPluginRegistry> pluginRegistry)
        : base(
            fileBrowserModel,
            mainModel,
            appSettings,
            messenger,
            workList,
            commandManager,
            fileManager,
            keyHookService,
            licenseService,
            logger,
            systemInfo,
            navigationService,
            paths,
            splashScreenModel,
            licenseActivationModel,
            mainThreadDispatcher,
            signatureValidator,
            caseProvider,
            help,
            diag,
            updates)
    {
        // Interop is held as given and exposed through the Interop property, and every native call
        // below goes through it.
        Interop = interop;
        _themeManager = themeManager;
        _pluginRegistry = pluginRegistry;

        // On macOS, center the caption content.
        Globals.WindowCaptionAlignment = TextAlign.Center;

        // The native menu bar and window buttons replace the in-window ones.
        Globals.ShowMenuBarInMainView = false;
        Globals.ShowWindowControls = false;

        // Present GL render targets through an IOSurface.
        WpfGlRenderTarget.PlatformPresentFactory = device =>
            new IOSurfaceGlRenderTarget(device, System.Windows.Application.Current.Dispatcher);

        // Live canvas hosts follow the resolution of their display.
        CanvasViewModelContext.LiveHostsFollowDisplayResolution = true;
    }

    // -- IOblaRoContext ----------------------------------------


    public override void SetViewStyles<TView>(TView view)
    {
        // The base styling runs first, so the Avalonia-level hints set below override anything it
        // applied to the same properties.
        base.SetViewStyles(view);

        // Windows without an Avalonia counterpart keep only the base styling, and nothing below
        // touches them.
        if (XpfWpfAbstraction.GetAvaloniaWindowForWindow(view) is not { } win)
        {
            return;
        }

        // Extend the client area into the title bar.
        win.ExtendClientAreaToDecorationsHint = true;

        // The native menu bar, for every managed window.
        AttachNativeMenu(win);

        // The view's runtime type picks the chrome. Presentation displays become borderless and
        // fixed-size, and the main view keeps system chrome with a thick title bar. The about and
        // splash views lose all chrome, and every other view keeps plain system chrome.
        switch (view)
        {
            case OblaRo.Views.Presentation.PresentationDisplayView:
                // The window level is changed only on the macOS runtime and only when a native
                // handle is available; the style changes after this block apply either way.
                if (Globals.IsPlatformRuntimeMacOs &&
                    win.TryGetPlatformHandle()?.Handle is { } presentationNsWindow)
                {
                    Interop.SetWindowLevel(presentationNsWindow, 100);
                }
                // No border and no resizing are set on both the WPF view and the Avalonia window,
                // so the two layers agree on a fixed, chromeless frame.
                view.WindowStyle = WindowStyle.None;
                view.ResizeMode = ResizeMode.NoResize;
                win.ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
                win.ExtendClientAreaTitleBarHeightHint = -1;
                win.CanResize = false;
                break;

            case OblaRo.Views.MainView:
                win.ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.PreferSystemChrome | ExtendClientAreaChromeHints.OSXThickTitleBar;

                // Reposition the native window buttons at the theme's offset
                // whenever the theme or the window state can change their layout.
                PositionTrafficLights(win);

                // Guard the menu bar against replacement, reapplying the
                // managed menu when that happens.
                if (win.TryGetPlatformHandle()?.Handle is { } mainNsWindow)
                {
                    // The same guard is also registered from BindMainView, so the main window's
                    // native handle can be guarded along both paths.
                    Interop.GuardMenuBar(mainNsWindow, ReapplyMainWindowMenu);
                }
                break;

            // About and splash windows share one chromeless style, which OnWindowSourceInitialized
            // also applies to splash windows.
            case AboutView:
            case SplashScreenView:
                ApplyChromelessWindowStyle(win);
                break;

            default:
                win.ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.PreferSystemChrome;
                break;
        }
    }

    /// <summary>
    /// Attaches the native menu bar to the window, building it on first use.
    /// </summary>
    private void AttachNativeMenu(Avalonia.Controls.Window win)
    {
        // The attached menu is null until one is set, so each window gets its menu once, and later
        // calls for the same window leave the existing menu untouched.
        if (Avalonia.Controls.NativeMenu.GetMenu(win) is null)
        {
            var menu = BuildNativeMenu();
            // Gestures are wired before the menu is attached, so hotkeys already show the first
            // time the menu is displayed.
            WireHotkeyGestures(menu);
            Avalonia.Controls.NativeMenu.SetMenu(win, menu);
        }
    }

    /// <summary>
    /// Rebuilds the menu and reapplies it to the main window's menu bar.
    /// Passed to <see cref="IInteropHelper.GuardMenuBar"/> for when the
    /// managed menu has been replaced.
    /// </summary>
    private void ReapplyMainWindowMenu()
    {
        // The rebuild is posted to the CynoNor thread because the guard callback may arrive
        // from native code outside the current dispatcher turn.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The target is the recorded main-window top level. When BindMainView has not recorded
            // one, or it is not a Window, the desktop lifetime's main window is used instead.
            var window = AvaloniaTopLevel as Avalonia.Controls.Window
                ?? (Avalonia.Application.Current?.ApplicationLifetime
                    as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            // If neither source gives a window, the reapply is dropped and only logged, and no
            // retry is scheduled.
            if (window is null)
            {
                Log.Warning("[menubar] reapply skipped: no main window resolved", LogAspect.Menu);
                return;
            }

            // A new menu tree is built on each reapply rather than reusing the old one, so
            // commands, feature visibility and dynamic submenus are all rebuilt.
            var menu = BuildNativeMenu();
            WireHotkeyGestures(menu);
            Avalonia.Controls.NativeMenu.SetMenu(window, menu);
            Log.Info("[menubar] managed menu reapplied", LogAspect.Menu);
        });
    }

    public override void OnWindowSourceInitialized(Window window)
    {
        base.OnWindowSourceInitialized(window);

        // As in SetViewStyles, windows without an Avalonia counterpart get only the base handling.
        if (XpfWpfAbstraction.GetAvaloniaWindowForWindow(window) is not { } win)
        {
            return;
        }

        // Attaching here as well as in SetViewStyles does no harm, because the null check in
        // AttachNativeMenu keeps it to one menu per window whichever hook runs first.
        AttachNativeMenu(win);

        switch (window)
        {
            // Only the main view and splash screens get placement here, and other windows keep
            // their own startup location.
            case OblaRo.Views.MainView main:
                // Place the window at its saved position before its first
                // layout pass.
                SetMainViewInitialPosition(main, win);
                break;

            case SplashScreenView splash:
                ApplyChromelessWindowStyle(win);
                // Only the startup splash is centered over the saved main-window bounds. Other
                // splash instances keep their default placement.
                if (splash.IsStartupWindow)
                {
                    PositionStartupSplash(splash, win);
                }
                break;
        }
    }

    /// <summary>
    /// Strips the native window chrome from a chromeless window, leaving only
    /// what the themed controls draw.
    /// </summary>
    private static void ApplyChromelessWindowStyle(Avalonia.Controls.Window win)
    {
        // Both hints are needed. Extending the client area lets content fill the title-bar region,
        // and NoChrome removes the native title bar and buttons that would otherwise remain.
        win.ExtendClientAreaToDecorationsHint = true;
        win.ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
    }

    /// <summary>
    /// Sets the initial position for the main view.
    /// </summary>
    /// <param name="main">
    /// The <see cref="OblaRo.Views.MainView"/> instance to set the position for.
    /// </param>
    private void SetMainViewInitialPosition(OblaRo.Views.MainView main, Avalonia.Controls.Window win)
    {
        // Placement is a one-time step per context, even if the main view's source is initialized
        // again.
        if (_isMainViewPositioned)
        {
            return;
        }

        // The flag is set before the attempt, so a placement that throws or finds no saved bounds
        // is not retried.
        _isMainViewPositioned = true;

        try
        {
            // The current displays are passed to TryGetSavedBounds together with the saved
            // placement. A false result leaves the window wherever the platform puts it.
            var screens = ScreenInfo.From(win.Screens.All);

            if (!MacWindowPlacement.TryGetSavedBounds(
                    screens,
                    Globals.UserInterfaceState.MainWindow,
                    out var targetBounds,
                    out var isMaximized))
            {
                return;
            }

            // A maximized window receives the same bounds and is then maximized.
            ApplyInitialBounds(main, win, targetBounds);

            // Maximizing after the bounds are applied gives the window a normal-state size and
            // position to return to when it is later restored.
            if (isMaximized)
            {
                main.WindowState = WindowState.Maximized;
            }

            var maximizedState = isMaximized ? ", maximized" : "";
            Log.Info($"Main window placed at {targetBounds}{maximizedState} " +
                     "from the startup cache.", LogAspect.Menu);
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so a bad saved placement does not stop the main
            // window from opening.
            Log.Warning("Error occurred while setting the main window's initial position.",
                LogAspect.Platform, ex.ToString());
        }
    }

    /// <summary>
    /// Centers the startup splash over the saved main-window bounds.
    /// </summary>
    private void PositionStartupSplash(OblaRo.Views.SplashScreenView splash, Avalonia.Controls.Window win)
    {
        // The splash is centered over where the main window will appear, using the same saved
        // placement that SetMainViewInitialPosition reads.
        try
        {
            var screens = ScreenInfo.From(win.Screens.All);

            if (!MacWindowPlacement.TryGetSavedBounds(
                    screens,
                    Globals.UserInterfaceState.MainWindow,
                    out var bounds,
                    out _))
            {
                return;
            }

            // The saved bounds are in pixels, so centering needs the splash size in layout units
            // together with the window's desktop scaling. If centering fails, the splash keeps its
            // default location.
            if (!MacWindowPlacement.TryGetCenteredBounds(
                    screens,
                    bounds,
                    (double)splash.Width,
                    (double)splash.Height,
                    win.DesktopScaling,
                    out var splashBounds))
            {
                return;
            }

            SetInitialStartupLocation(splash, win, splashBounds.Position);
            // The centered bounds are kept only for the log line that BindMainView writes.
            _startupSplashBounds = splashBounds;
        }
        catch (Exception ex)
        {
            Log.Warning("Error occurred while setting the splash screen's initial position.",
                LogAspect.Platform, ex.ToString());
        }
    }

    /// <summary>
    /// Seeds the window with the pixel <paramref name="bounds"/>, with the
    /// size converted into layout units at the scale of <paramref name="win"/>.
    /// </summary>
    private static void ApplyInitialBounds(Window window, Avalonia.Controls.Window win, Avalonia.PixelRect bounds)
    {
        // The position is passed through in pixels, while width and height are converted below.
        SetInitialStartupLocation(window, win, bounds.Position);

        // The size is divided by the desktop scaling. For example, bounds of 2880x1800 pixels at
        // scaling 2.0 give a layout size of 1440x900.
        var scale = win.DesktopScaling;
        window.Width = bounds.Width / scale;
        window.Height = bounds.Height / scale;
    }

    private static void SetInitialStartupLocation(Window window, Avalonia.Controls.Window win, Avalonia.PixelPoint position)
    {
        // Both the WPF and the Avalonia startup location are set to Manual, so neither layer
        // applies an automatic placement over the pixel position set on the next line.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        win.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.Manual;
        win.Position = position; // Avalonia interprets this in pixels
    }

    /// <summary>
    /// Performs the system's title bar double-click action.
    /// </summary>
    public override bool HandleWindowCaptionDoubleClick(Window window)
    {
        // On the macOS runtime with a native handle, this returns the native action's result. It
        // returns false otherwise, including on other runtimes and for windows without an Avalonia
        // counterpart.
        if (Globals.IsPlatformRuntimeMacOs &&
            XpfWpfAbstraction.GetAvaloniaWindowForWindow(window) is { } win &&
            win.TryGetPlatformHandle()?.Handle is { } nsWindow)
        {
            return Interop.PerformTitleBarDoubleClickAction(nsWindow);
        }
        return false;
    }


    /// <summary>
    /// Gets the window position.
    /// </summary>
    /// <param name="window"></param>
    /// <returns></returns>
    public override Point? GetWindowPosition(Window window)
    {
        // Without an Avalonia window, the base class supplies the position.
        if (XpfWpfAbstraction.GetAvaloniaWindowForWindow(window) is not { } win)
        {
            return base.GetWindowPosition(window);
        }

        // Avalonia holds the position in pixels, and ToPoint divides it by the desktop scaling. A
        // pixel position of (600, 400) at scaling 2.0 becomes (300, 200) in layout units, the same
        // units SetWindowPosition takes back.
        var avalonia = win.Position.ToPoint(win.DesktopScaling);
        return new Point(avalonia.X, avalonia.Y);
    }


    /// <summary>
    /// Sets the position of the window.
    /// </summary>
    /// <param name="window"></param>
    /// <param name="position"></param>
    public override void SetWindowPosition(Window window, Point position)
    {
        if (XpfWpfAbstraction.GetAvaloniaWindowForWindow(window) is not { } win)
        {
            base.SetWindowPosition(window, position);
            return;
        }

        // The reverse conversion multiplies by the desktop scaling: (300, 200) at scaling 2.0
        // becomes pixel position (600, 400).
        win.Position = Avalonia.PixelPoint.FromPoint(new Avalonia.Point(position.X, position.Y), win.DesktopScaling);
    }

    // -- Restore position guard (Avalonia) --------------------

    private static readonly HashSet<Avalonia.Controls.Window> _restoreGuardedWindows = [];

    /// <summary>
    /// Holds a window at its normal (restored) position across restore operations.
    /// </summary>
    public override void GuardWindowRestorePosition(Window window)
    {
        // Windows without an Avalonia counterpart are not guarded at all.
        if (XpfWpfAbstraction.GetAvaloniaWindowForWindow(window) is not { } win)
        {
            return;
        }

        // Each window is guarded once, for its lifetime.
        if (!_restoreGuardedWindows.Add(win))
        {
            return;
        }

        // The set is static and shared by all contexts. Removing the window on close keeps the set
        // from holding windows that are gone.
        win.Closed += (_, _) => _restoreGuardedWindows.Remove(win);

        // Each guarded window captures its own last position seen in Normal state and a flag for
        // whether position changes are being recorded.
        var lastNormalPosition = win.Position;
        var tracking = true;

        win.PositionChanged += (_, e) =>
        {
            // Positions reported while tracking is off, or while the window is not in Normal
            // state, are ignored. Moves that happen while minimized or maximized therefore never
            // overwrite the remembered position.
            if (tracking && win.WindowState == Avalonia.Controls.WindowState.Normal)
            {
                lastNormalPosition = e.Point;
            }
        };

        win.PropertyChanged += (_, e) =>
        {
            if (e.Property != Avalonia.Controls.Window.WindowStateProperty)
            {
                return;
            }

            // A missing or non-WindowState new value is treated the same as leaving Normal.
            if (e.NewValue is not Avalonia.Controls.WindowState state ||
                state != Avalonia.Controls.WindowState.Normal)
            {
                // Leaving Normal (minimize or maximize): stop tracking.
                tracking = false;
            }
            else if (!tracking)
            {
                // Returning to Normal: put the window back at its last
                // normal position.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // The restore is posted at Background priority, so it runs after work already
                    // queued at higher priority. The state is checked again because it may have
                    // changed before the post runs. For example, a window at (300, 200) is
                    // maximized, tracking stops, and on restore it is moved back to (300, 200).
                    if (win.WindowState == Avalonia.Controls.WindowState.Normal)
                    {
                        win.Position = lastNormalPosition;
                    }
                    // Tracking resumes regardless of the state check, but PositionChanged still
                    // records positions only while the state is Normal.
                    tracking = true;
                }, Avalonia.Threading.DispatcherPriority.Background);
            }
        };
    }

    // -- BackColor --------------------------------------------


    /// <summary>
    /// Sets the background color for the window, and for its Avalonia and
    /// native windows.
    /// </summary>
    /// <param name="window"></param>
    /// <param name="color"></param>
    public override void SetWindowBackground(Window window, System.Windows.Media.Color color)
    {
        // The base class sets the WPF background first, and the Avalonia surface and the native
        // window are then matched to it.
        base.SetWindowBackground(window, color);

        if (XpfWpfAbstraction.GetAvaloniaWindowForWindow(window) is { } win)
        {
            // Paint the Avalonia window surface, then match the native
            // window background.
            win.Background = new Avalonia.Media.SolidColorBrush(
                Avalonia.Media.Color.FromRgb(color.R, color.G, color.B));

            if (win.TryGetPlatformHandle()?.Handle is { } nsWindow)
            {
                // Only RGB is passed on and alpha is dropped. The native call takes components
                // from 0 to 1, so a red value of 128 becomes about 0.502.
                Interop.SetWindowBackgroundColor(nsWindow, color.R / 255.0, color.G / 255.0, color.B / 255.0);
            }
        }
    }

    // ---------------------------------------------------------


    /// <summary>
    /// Sets the size of the window.
    /// </summary>
    /// <param name="window"></param>
    /// <param name="size"></param>
    public override void SetWindowSize(Window window, System.Windows.Size size)
    {
        // Both an Avalonia window and a native handle are required; otherwise the base class sizes
        // the WPF window.
        if (XpfWpfAbstraction.GetAvaloniaWindowForWindow(window) is not { } win ||
            win.TryGetPlatformHandle()?.Handle is not { } nsWindow)
        {
            base.SetWindowSize(window, size);
            return;
        }

        // The width and height go to the native frame as given, with no scaling applied here.
        Interop.SetWindowFrameSize(nsWindow, size.Width, size.Height);
    }


    /// <summary>
    /// Drops Avalonia input events for the window while a modal dialog is open,
    /// so shortcuts cannot leak to the main window.
    /// </summary>
    public override IDisposable BlockWindowInput(Window window, Window dialog)
    {
        // Without an Avalonia window, blocking is left entirely to the base class.
        if (XpfWpfAbstraction.GetAvaloniaWindowForWindow(window) is not { } win)
        {
            return base.BlockWindowInput(window, dialog);
        }

        // The filter is null when the reflected input hooks are absent. The dialog still gets the
        // reactivation and focus restoration below, but without input blocking.
        var filter = SubscribeRawInputFilter(win);

        if (filter is null)
        {
            Log.Warning("Raw input filter unavailable — modal dialogs won't block main window input", LogAspect.Menu);
        }

        // Re-activate the dialog whenever the blocked window is activated.
        EventHandler reassert = (_, _) => dialog.Activate();
        // While the block lasts, each activation of the blocked window hands activation straight
        // back to the dialog.
        window.Activated += reassert;

        // Remember the element to focus once the dialog closes.
        var focused = System.Windows.Input.Keyboard.FocusedElement;
        // The keyboard-focused element is kept only if it lies inside the blocked window.
        // Otherwise the window's own logical focus element is used, which may be null.
        var restoreFocus = focused is System.Windows.DependencyObject focusedObject &&
            System.Windows.Window.GetWindow(focusedObject) == window
                ? focused
                : System.Windows.Input.FocusManager.GetFocusedElement(window);

        // The action passed here holds the undo steps: unhook the reactivation handler, dispose
        // the input filter, then restore focus.
        return new OblaRo.Utils.DeferredAction(() =>
        {
            window.Activated -= reassert;
            filter?.Dispose();

            // With nothing to restore, undoing ends after the reactivation handler and the filter
            // are removed.
            if (restoreFocus is null)
            {
                return;
            }

            // Restore focus once the window is active again, deferred to
            // input priority.
            void apply()
            {
                // Focus is set at Input priority, and a faulted call is passed to HandleFaulted.
                window.Dispatcher.InvokeAsyncChecked(() =>
                {
                    System.Windows.Input.Keyboard.Focus(restoreFocus);
                }, System.Windows.Threading.DispatcherPriority.Input).HandleFaulted();
            }

            // The handler is declared before it is assigned so it can unsubscribe itself, which
            // limits focus restoration to the first Avalonia activation.
            EventHandler? onActivated = null;
            onActivated = (_, _) =>
            {
                win.Activated -= onActivated;
                apply();
            };
            win.Activated += onActivated;

            // An already active window may not be activated again, so the handler is removed and
            // focus is restored at once. Either path applies focus exactly once.
            if (win.IsActive)
            {
                win.Activated -= onActivated;
                apply();
            }
        });
    }


    /// <summary>
    /// Whether the window is active, taken from its Avalonia window when it has one.
    /// </summary>
    public override bool IsWindowActive(System.Windows.Window window) =>
        ((Avalonia.Controls.WindowBase?)XpfWpfAbstraction.GetAvaloniaWindowForWindow(window))?.IsActive ?? window.IsActive;


    /// <summary>
    /// Subscribes a disposable filter that drops all raw input events targeted at
    /// <paramref name="win"/>, so Avalonia widgets cannot process mouse or keyboard
    /// events on the blocked window. Returns null when raw input pre-processing is
    /// unavailable in the current Avalonia version.
    /// </summary>
    private static IDisposable? SubscribeRawInputFilter(Avalonia.Controls.Window win)
    {
        // Blocking needs RawInputEventArgs to expose Root and a settable Handled. Without them, no
        // filter is created.
        if (!RawInputBlocker.IsSupported)
        {
            return null;
        }

        // Avalonia.Input.InputManager.Instance.PreProcess, reached through reflection.
        var inputType = typeof(Avalonia.Input.IInputManager).Assembly
            .GetType("Avalonia.Input.InputManager");
        // InputManager.Instance is read through reflection. A missing type or property leaves
        // instance null, and the method then returns null.
        var instance = inputType?
            .GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?
            .GetValue(null);
        // PreProcess is looked up on the IInputManager interface and used only if its value is an
        // observable of raw input events.
        var source = instance is null
            ? null
            : typeof(Avalonia.Input.IInputManager).GetProperty("PreProcess")?.GetValue(instance)
                as IObservable<Avalonia.Input.Raw.RawInputEventArgs>;

        // The subscription is the disposable handed back to BlockWindowInput, and disposing it
        // ends the blocking.
        return source?.Subscribe(new RawInputBlocker(win));
    }

    /// <summary>
    /// Observes pre-processed raw input and marks as handled each event whose root is the blocked
    /// window. Events for other windows, including the dialog, are left untouched.
    /// </summary>
    private sealed class RawInputBlocker : IObserver<Avalonia.Input.Raw.RawInputEventArgs>
    {
        /// <summary>
        /// The reflected property lookups are done once per process and shared by every blocker.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo? _root =
            typeof(Avalonia.Input.Raw.RawInputEventArgs).GetProperty("Root");
        private static readonly System.Reflection.PropertyInfo? _handled =
            typeof(Avalonia.Input.Raw.RawInputEventArgs).GetProperty("Handled");

        private readonly Avalonia.Controls.Window _win;

        /// <summary>
        /// SubscribeRawInputFilter checks this before creating any blocker, which is what makes the
        /// null-forgiving uses in OnNext hold.
        /// </summary>
        public static bool IsSupported => _root is not null && _handled?.SetMethod is not null;

        public RawInputBlocker(Avalonia.Controls.Window win) => _win = win;

        public void OnNext(Avalonia.Input.Raw.RawInputEventArgs e)
        {
            // Root is compared by reference with the blocked Avalonia window, not by equality.
            if (ReferenceEquals(_root!.GetValue(e), _win))
            {
                _handled!.SetValue(e, true);
            }
        }

        /// <summary>
        /// Errors and completion of the input stream are ignored, and the blocker just stops
        /// receiving events.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }

    /// <summary>
    /// Binds the main view, records its Avalonia top level, guards its menu bar
    /// and routes the native quit to the exit command.
    /// </summary>
    protected override void BindMainView(OblaRo.Views.MainView main)
    {
        // Base binding runs first, and the Avalonia-specific steps follow only when an Avalonia
        // window exists.
        base.BindMainView(main);

        if (XpfWpfAbstraction.GetAvaloniaWindowForWindow(main) is { } win)
        {
            // Recording the top level here lets ReapplyMainWindowMenu find the main window without
            // going through the application lifetime.
            AvaloniaTopLevel = win;

            // FrameSize includes the native decorations and may be null, in which case the client
            // size is logged instead.
            var frame = win.FrameSize ?? win.ClientSize;
            var splashState = _startupSplashBounds is { } splashBounds
                ? $"; startup splash placed at {splashBounds} over the saved bounds"
                : string.Empty;
            Log.Info($"Main window shown at {win.Position}, {frame.Width:0}x{frame.Height:0} " +
                     $"(desktop scaling {win.DesktopScaling:0.##}, render scaling {win.RenderScaling:0.##}), " +
                     $"state {win.WindowState}{splashState}.", LogAspect.Menu);

            if (win.TryGetPlatformHandle()?.Handle is { } nsWindow)
            {
                Interop.GuardMenuBar(nsWindow, ReapplyMainWindowMenu);
            }
        }

        // This runs even without an Avalonia window; the flag inside the method keeps it to a
        // single subscription.
        WireNativeQuitToExitCommand();
    }

    /// <summary>
    /// Cancels a native quit request and runs the exit command instead, unless
    /// the application is already shutting down.
    /// </summary>
    private void WireNativeQuitToExitCommand()
    {
        // The flag is set only once a desktop lifetime is found, so a call made without one can be
        // repeated by a later BindMainView.
        if (_isNativeQuitWired ||
            Avalonia.Application.Current?.ApplicationLifetime
                is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return;
        }

        _isNativeQuitWired = true;

        lifetime.ShutdownRequested += (_, e) =>
        {
            // During a shutdown already in progress, the request passes through. Otherwise it is
            // cancelled and the exit command runs instead.
            if (IsShuttingDown)
            {
                return;
            }

            e.Cancel = true;
            // The exit command's task is not awaited, and a fault is passed to HandleFaulted.
            CommandManager.Commands.Exit.Execute().HandleFaulted();
        };
    }

    /// <summary>
    /// Perform any extra startup tasks.
    /// </summary>
    protected override async Task OnStartingUp()
    {
        // Replace the dock splitters' custom resize cursors with the standard
        // resize cursors.
        FrameworkElement.CursorProperty.OverrideMetadata(
            typeof(Infragistics.Windows.DockManager.PaneSplitter),
            new FrameworkPropertyMetadata()
            {
                CoerceValueCallback = (_, value) => value == Infragistics.Windows.DockManager.PaneSplitter.HorizontalSplitterCursor
                    ? System.Windows.Input.Cursors.SizeNS
                    : value == Infragistics.Windows.DockManager.PaneSplitter.VerticalSplitterCursor
                        ? System.Windows.Input.Cursors.SizeWE
                        : value,
            });

        // The coercion maps the splitter's horizontal cursor to SizeNS and its vertical cursor to
        // SizeWE, and passes any other cursor through unchanged. It is registered before base
        // startup. WPF allows only one metadata override per property and type, so this method
        // must run at most once per process.
        await base.OnStartingUp();
    }

    /// <summary>
    /// Positions the native window buttons at the theme's offset. Reapplies on
    /// theme change, on window state change, and when the window opens.
    /// </summary>
    private void PositionTrafficLights(Avalonia.Controls.Window window)
    {
        // Only the macOS runtime with a native handle is handled; other windows are left as they
        // are.
        if (!(Globals.IsPlatformRuntimeMacOs &&
              window.TryGetPlatformHandle()?.Handle is { } nsWindow))
        {
            return;
        }

        // Handlers are attached once per window. A repeat call for the same window only reapplies
        // the offset.
        if (!_trafficLightWindows.Add(window))
        {
            ApplyTrafficLightOffset();
            return;
        }

        // This handler is added to the shared theme manager for each new window, and it reapplies
        // that window's offset.
        _themeManager.Value.PropertyChanged += (_, e) =>
        {
            // Only changes to the theme identity and to dark mode trigger a reapply; other theme
            // properties are ignored.
            if (e.PropertyName is nameof(Themes.IThemeManager.CurrentThemeId) or nameof(Themes.IThemeManager.IsDark))
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(ApplyTrafficLightOffset);
            }
        };

        window.PropertyChanged += (_, e) =>
        {
            // After changes to window state or chrome hints the offset is reapplied, posted so it
            // runs after the property change handler returns.
            if (e.Property == Avalonia.Controls.Window.WindowStateProperty ||
                e.Property == Avalonia.Controls.Window.ExtendClientAreaChromeHintsProperty)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(ApplyTrafficLightOffset);
            }
        };

        // The offset is reapplied when the window opens and once right away, which covers windows
        // styled both before and after they are shown.
        window.Opened += (_, _) => ApplyTrafficLightOffset();
        ApplyTrafficLightOffset();

        void ApplyTrafficLightOffset()
        {
            // Full-screen windows are skipped, and the offset is applied again on the next state
            // change.
            if (window.WindowState == Avalonia.Controls.WindowState.FullScreen)
            {
                return;
            }

            var theme = _themeManager.Value;
            // The offsets are read from the current theme on each call, so a theme switch takes
            // effect at the next reapply.
            Interop.OffsetTrafficLights(nsWindow, theme.Window_TrafficLightOffsetX, theme.Window_TrafficLightOffsetY);
        }
    }


    /// <summary>
    /// Overridden to disable render mode switching.
    /// </summary>
    protected override void UpdateProcessRenderMode() { }

    /// <summary>
    /// Saves the main window position and maximized state to the shared cache,
    /// in monitor pixels.
    /// </summary>
    protected override void SaveMainViewPosition()
    {
        try
        {
            // Nothing is saved when there is no main view or it has no Avalonia window.
            if (MainView is not { } main ||
                XpfWpfAbstraction.GetAvaloniaWindowForWindow(main) is not { } win)
            {
                return;
            }

            // The state is read and written through the main view's dispatcher at Normal priority.
            main.Dispatcher.InvokeChecked(() =>
            {
                var maximized = win.WindowState == Avalonia.Controls.WindowState.Maximized;

                // Maintain the last restored state when maximized or minimized,
                // so it restores to the prior size when toggled from that state.
                var lastRestored = Globals.UserInterfaceState.MainWindow;

                // Only the Normal state records new bounds. A maximized or minimized window keeps
                // the last normal bounds and updates only the flag.
                if (win.WindowState == Avalonia.Controls.WindowState.Normal)
                {
                    // The frame size is in layout units, so it is scaled to
                    // the monitor's pixels.
                    var frame = win.FrameSize ?? win.ClientSize;
                    // The position is already in pixels, while the frame size is multiplied by the
                    // scaling and rounded. For example, a 1440x900 frame at scaling 2.0 is saved
                    // as 2880x1800 pixels. In this branch the maximized flag is always false.
                    var scale = win.DesktopScaling;
                    var bounds = new WindowPlacement(
                        win.Position.X,
                        win.Position.Y,
                        (int)Math.Round(frame.Width * scale),
                        (int)Math.Round(frame.Height * scale),
                        maximized);
                    // A zero or negative size leaves the saved placement unchanged.
                    if (bounds.Width <= 0 || bounds.Height <= 0)
                    {
                        return;
                    }

                    Globals.UserInterfaceState.MainWindow = bounds;
                }
                else if (lastRestored is not null)
                {
                    // Persist the new is-maximized flag alone.
                    Globals.UserInterfaceState.MainWindow = lastRestored with { IsMaximized = maximized };
                }
            },
            System.Windows.Threading.DispatcherPriority.Normal);
        }
        catch (Exception ex)
        {
            // Failures go to the log's handler and are not rethrown.
            Log.Handle(ex, LogAspect.Platform);
        }
    }

    /// <summary>
    /// Builds the root application menu displayed as the native menu bar:
    /// <c>File | Edit | View | Tools | Help</c>.
    /// </summary>
    private Avalonia.Controls.NativeMenu BuildNativeMenu()
    {
        // A new tree is built on each call, and feature flags such as HasFeature_Extensions and
        // CanShowOnlineHelpLinks are copied into IsVisible at build time, so they change only when
        // the menu is rebuilt. The Import entries share one command and differ only by format
        // parameter, and the Edit entries use WPF application commands, so ApplyHotkeyGestures
        // gives none of them a gesture.
        return BuildMenu(
            new Avalonia.Controls.NativeMenuItem("File")
            {
                Menu = BuildMenu(
                    new Avalonia.Controls.NativeMenuItem("New Case...")
                    {
                        Command = CommandManager.Commands.NewCase,
                    },
                    new Avalonia.Controls.NativeMenuItemSeparator(),
                    new Avalonia.Controls.NativeMenuItem("Open Case...")
                    {
                        Command = CommandManager.Commands.OpenCase,
                    },
                    new Avalonia.Controls.NativeMenuItem("Open Recent")
                    {
                        Menu = BuildRecentCasesMenu(),
                    },
                    new Avalonia.Controls.NativeMenuItemSeparator(),
                    new Avalonia.Controls.NativeMenuItem("Import")
                    {
                        Menu = BuildMenu(
                            new Avalonia.Controls.NativeMenuItem("Import Designations...")
                            {
                                Command = CommandManager.Commands.Import,
                                CommandParameter = new OblaRo.Commands.ImportCommandParameter { Format = OblaRo.IO.Import.ImportFormat.DesignationScripts },
                            },
                            new Avalonia.Controls.NativeMenuItem("Import Media Scripts...")
                            {
                                Command = CommandManager.Commands.Import,
                                CommandParameter = new OblaRo.Commands.ImportCommandParameter { Format = OblaRo.IO.Import.ImportFormat.MediaScripts },
                            },
                            new Avalonia.Controls.NativeMenuItemSeparator(),
                            new Avalonia.Controls.NativeMenuItem("Import Notebooks...")
                            {
                                Command = CommandManager.Commands.Import,
                                CommandParameter = new OblaRo.Commands.ImportCommandParameter { Format = OblaRo.IO.Import.ImportFormat.Notebooks },
                            },
                            new Avalonia.Controls.NativeMenuItemSeparator(),
                            new Avalonia.Controls.NativeMenuItem("Import Bates Numbers...")
                            {
                                Command = CommandManager.Commands.Import,
                                CommandParameter = new OblaRo.Commands.ImportCommandParameter { Format = OblaRo.IO.Import.ImportFormat.MediaBatesNumbers },
                            },
                            new Avalonia.Controls.NativeMenuItem("Import Names...")
                            {
                                Command = CommandManager.Commands.Import,
                                CommandParameter = new OblaRo.Commands.ImportCommandParameter { Format = OblaRo.IO.Import.ImportFormat.MediaNames },
                            },
                            new Avalonia.Controls.NativeMenuItemSeparator(),
                            new Avalonia.Controls.NativeMenuItem("Extension...")
                            {
                                Command = CommandManager.Commands.InstallPluginPackage,
                                IsVisible = Globals.HasFeature_Extensions,
                            })
                    },
                    new Avalonia.Controls.NativeMenuItem("Export")
                    {
                        Menu = BuildMenu(
                            new Avalonia.Controls.NativeMenuItem("Export Exhibit List...")
                            {
                                Command = CommandManager.Commands.Export,
                                CommandParameter = new OblaRo.Commands.ExportCommandParameter { Format = OblaRo.IO.Export.ExportFormat.ExhibitList },
                            })
                    },
                    new Avalonia.Controls.NativeMenuItemSeparator(),
                    new Avalonia.Controls.NativeMenuItem("Print...")
                    {
                        Command = CommandManager.Commands.Print,
                    })
            },
            new Avalonia.Controls.NativeMenuItem("Edit")
            {
                Menu = BuildMenu(
                    new Avalonia.Controls.NativeMenuItem("Undo")
                    {
                        Command = ApplicationCommands.Undo,
                    },
                    new Avalonia.Controls.NativeMenuItem("Redo")
                    {
                        Command = ApplicationCommands.Redo,
                    },
                    new Avalonia.Controls.NativeMenuItemSeparator(),
                    new Avalonia.Controls.NativeMenuItem("Cut")
                    {
                        Command = ApplicationCommands.Cut,
                    },
                    new Avalonia.Controls.NativeMenuItem("Copy")
                    {
                        Command = ApplicationCommands.Copy,
                    },
                    new Avalonia.Controls.NativeMenuItem("Paste")
                    {
                        Command = ApplicationCommands.Paste,
                    })
            },
            new Avalonia.Controls.NativeMenuItem("View")
            {
                Menu = BuildViewMenu()
            },
            new Avalonia.Controls.NativeMenuItem("Tools")
            {
                Menu = BuildToolsMenu()
            },
            new Avalonia.Controls.NativeMenuItem("Help")
            {
                Menu = BuildMenu(
                    new Avalonia.Controls.NativeMenuItem("OblaRo Support Center...")
                    {
                        Command = CommandManager.Commands.ShowOnlineHelpCenter,
                        IsVisible = Globals.CanShowOnlineHelpLinks,
                    },
                    new Avalonia.Controls.NativeMenuItem("Contact OblaRo...")
                    {
                        Command = CommandManager.Commands.ContactOblaRo,
                        IsVisible = Globals.HasFeature_Contact_Online,
                    },
                    new Avalonia.Controls.NativeMenuItem("Send Feedback...")
                    {
                        Command = CommandManager.Commands.SendFeedback,
                        IsVisible = Globals.CanSendFeedback,
                    },
                    new Avalonia.Controls.NativeMenuItemSeparator(),
                    new Avalonia.Controls.NativeMenuItem("Hotkey Reference Guide")
                    {
                        Command = CommandManager.Commands.CreateHotkeyCard
                    })
            });
    }

    /// <summary>
    /// Builds the View menu: panes, other views, layout settings and workspaces.
    /// </summary>
    private Avalonia.Controls.NativeMenu BuildViewMenu()
    {
        // The ribbon toggle is only shown for themes that can hide the ribbon.
        var workflowRibbon = BuildSettingsToggle(
            "Show Workflow Ribbon",
            AppSettings.UserInterface,
            nameof(OblaRo.Settings.UserInterfaceSettings.IsWorkspaceToolbarVisible),
            () => AppSettings.UserInterface.IsWorkspaceToolbarVisible,
            value => AppSettings.UserInterface.IsWorkspaceToolbarVisible = value);
        // Ribbon visibility is read from the theme now, and again whenever the View menu is about
        // to open, through the NeedsUpdate handler added at the end.
        workflowRibbon.IsVisible = _themeManager.Value.CanHideWorkflowRibbon;

        // Items are added one at a time rather than through BuildMenu, so the ribbon toggle built
        // above can be placed near the end.
        var menu = new Avalonia.Controls.NativeMenu();

        // Add Files, Media Bar and Transcript Viewer all use ShowViewType and differ only in the
        // view-model type passed as the parameter.
        menu.Add(
            new Avalonia.Controls.NativeMenuItem("Add Files")
            {
                Command = CommandManager.Commands.ShowViewType,
                CommandParameter = typeof(IFileBrowserViewModel),
            });

        menu.Add(
            new Avalonia.Controls.NativeMenuItem("Media Bar")
            {
                Command = CommandManager.Commands.ShowViewType,
                CommandParameter = typeof(OblaRo.ViewModels.IMediaBarViewModel),
            });

        menu.Add(new Avalonia.Controls.NativeMenuItem("Properties") { Command = CommandManager.Commands.ShowPropertiesView });
        menu.Add(new Avalonia.Controls.NativeMenuItem("Designation Dashboard") { Command = CommandManager.Commands.ShowDashboardView });
        menu.Add(new Avalonia.Controls.NativeMenuItem("Designation Editor") { Command = CommandManager.Commands.ShowDesignationEditorView });
        menu.Add(new Avalonia.Controls.NativeMenuItem("Viewer") { Command = CommandManager.Commands.ShowViewerView });

        menu.Add(
            new Avalonia.Controls.NativeMenuItem("Transcript Viewer")
            {
                Command = CommandManager.Commands.ShowViewType,
                CommandParameter = typeof(OblaRo.ViewModels.Designations.ITranscriptViewerViewModel),
            });

        // The Other submenu reads the Timelines and ProSync QC feature flags, and the log folder
        // path from Paths, when it is built.
        menu.Add(
            new Avalonia.Controls.NativeMenuItem("Other")
            {
                Menu = BuildMenu(
                    new Avalonia.Controls.NativeMenuItem("Designation Lists in a New Tab")
                    {
                        Command = CommandManager.Commands.ShowDesignationsSidebar
                    },
                    new Avalonia.Controls.NativeMenuItem("Media Scripts in a New Tab")
                    {
                        Command = CommandManager.Commands.ShowMediaScriptsSidebar
                    },
                    new Avalonia.Controls.NativeMenuItem("Timelines in a New Tab")
                    {
                        Command = CommandManager.Commands.ShowTimelineScriptsSidebar,
                        IsVisible = Globals.HasFeature_Timelines
                    },
                    new Avalonia.Controls.NativeMenuItem("Notebooks in a New Tab")
                    {
                        Command = CommandManager.Commands.ShowNotebooksSidebar
                    },
                    new Avalonia.Controls.NativeMenuItemSeparator(),
                    new Avalonia.Controls.NativeMenuItem("Displays")
                    {
                        Command = CommandManager.Commands.ShowViewType,
                        CommandParameter = typeof(OblaRo.ViewModels.Diagnostics.IDisplaysViewModel)
                    },
                    new Avalonia.Controls.NativeMenuItem("ProSync QC")
                    {
                        Command = CommandManager.Commands.ShowViewType,
                        CommandParameter = typeof(OblaRo.ViewModels.Designations.ITranscriptSyncStatusViewModel),
                        IsVisible = Globals.HasFeature_ProSync_QCTool
                    },
                    new Avalonia.Controls.NativeMenuItem("Performance Monitor")
                    {
                        Command = CommandManager.Commands.ShowPerformanceMonitorView
                    },
                    new Avalonia.Controls.NativeMenuItemSeparator(),
                    new Avalonia.Controls.NativeMenuItem("Show Log Folder in Finder")
                    {
                        Command = CommandManager.Commands.OpenInFilesystem,
                        CommandParameter = ((OblaRo.IO.IAppPaths)Paths).Log
                    },
                    new Avalonia.Controls.NativeMenuItem("Log")
                    {
                        Command = CommandManager.Commands.ShowLogView
                    })
            });

        menu.Add(new Avalonia.Controls.NativeMenuItemSeparator());

        menu.Add(new Avalonia.Controls.NativeMenuItem("Refresh All") { Command = CommandManager.Commands.RefreshCase });

        menu.Add(new Avalonia.Controls.NativeMenuItemSeparator());

        // Layout settings reflect their live value and write through IAppSettings.
        menu.Add(BuildSettingsToggle(
            "Lock Panes in Place",
            AppSettings.UserInterface,
            nameof(OblaRo.Settings.UserInterfaceSettings.LockPanes),
            () => AppSettings.UserInterface.LockPanes,
            value => AppSettings.UserInterface.LockPanes = value));

        menu.Add(new Avalonia.Controls.NativeMenuItemSeparator());

        menu.Add(workflowRibbon);

        menu.Add(
            new Avalonia.Controls.NativeMenuItem("Save Workspace...")
            {
                Command = CommandManager.Commands.SaveWorkspace
            });

        // Workspaces are listed by a submenu that repopulates itself each time it is about to
        // open.
        menu.Add(new Avalonia.Controls.NativeMenuItem("Load Workspace") { Menu = BuildWorkspacesMenu() });

        var viewMenu = menu;
        // On every update, the ribbon toggle's visibility follows the theme current at that
        // moment.
        viewMenu.NeedsUpdate += (_, _) => workflowRibbon.IsVisible = _themeManager.Value.CanHideWorkflowRibbon;
        return viewMenu;
    }

    /// <summary>
    /// Builds the Tools menu: search, designation and transcript tools,
    /// extensions and database tools.
    /// </summary>
    private Avalonia.Controls.NativeMenu BuildToolsMenu()
    {
        // The backup item is kept in a variable so its enabled state can be refreshed later. It
        // starts from whether a case is open when the menu is built.
        var backup = new Avalonia.Controls.NativeMenuItem("Backup & Restore Database...")
        {
            Command = CommandManager.Commands.ShowDatabaseTools,
            CommandParameter = typeof(OblaRo.ViewModels.Diagnostics.IDatabaseBackupViewModel),
            IsEnabled = Case.IsCaseOpen,
        };

        // SeparatorIf yields null for a hidden group and BuildMenu drops nulls, so no extra
        // separator is left where a feature's items are invisible.
        var menu = BuildMenu(
            new Avalonia.Controls.NativeMenuItem("Search...")
            {
                Command = CommandManager.Commands.ShowUnifiedSearchView,
                IsVisible = Globals.HasFeature_UnifiedSearch
            },
            SeparatorIf(Globals.HasFeature_UnifiedSearch),
            new Avalonia.Controls.NativeMenuItem("Designation Wizard...")
            {
                Command = CommandManager.Commands.ShowDesignationsWizardView
            },
            new Avalonia.Controls.NativeMenuItem("Sync & Edit Transcripts...")
            {
                Command = CommandManager.Commands.ShowTranscriptSyncherView
            },
            SeparatorIf(Globals.HasFeature_ProSync),
            new Avalonia.Controls.NativeMenuItem("ProSync Queue...")
            {
                Command = CommandManager.Commands.ShowProSyncQueueView,
                IsVisible = Globals.HasFeature_ProSync
            },
            new Avalonia.Controls.NativeMenuItem("Manage ProSync Credits...")
            {
                Command = CommandManager.Commands.ShowViewType,
                CommandParameter = typeof(OblaRo.ViewModels.Designations.IManageProSyncCreditsViewModel),
                IsVisible = Globals.HasFeature_ProSync
            },
            SeparatorIf(Globals.HasFeature_Extensions),
            new Avalonia.Controls.NativeMenuItem("Extension Studio...")
            {
                Command = CommandManager.Commands.ShowExtensionStudio,
                IsVisible = Globals.HasFeature_Extensions
            },
            new Avalonia.Controls.NativeMenuItemSeparator(),
            new Avalonia.Controls.NativeMenuItem("Optimize Database...")
            {
                Command = CommandManager.Commands.ShowDatabaseTools,
                CommandParameter = typeof(OblaRo.ViewModels.Diagnostics.IDatabaseOptimizeViewModel)
            },
            backup,
            new Avalonia.Controls.NativeMenuItem("Database First Aid...")
            {
                Command = CommandManager.Commands.ShowDatabaseTools,
                CommandParameter = typeof(OblaRo.ViewModels.Diagnostics.IDatabaseFirstAidViewModel)
            });
        // Backup requires an open case; refresh its state when the menu opens.
        menu.NeedsUpdate += (_, _) =>
            backup.IsEnabled = Case.IsCaseOpen;
        return menu;
    }

    /// <summary>
    /// Null items are skipped, which is how a null from SeparatorIf leaves out a separator.
    /// </summary>
    private static Avalonia.Controls.NativeMenu BuildMenu(params Avalonia.Controls.NativeMenuItemBase?[] items)
    {
        var menu = new Avalonia.Controls.NativeMenu();

        foreach (var item in items)
        {
            if (item is not null)
            {
                menu.Items.Add(item);
            }
        }

        return menu;
    }

    /// <summary>
    /// Returns a new separator when visible is true and null otherwise.
    /// </summary>
    private static Avalonia.Controls.NativeMenuItemSeparator? SeparatorIf(
        bool visible) => visible ? new() : null;

    /// <summary>
    /// Applies hotkey gestures to the menu and all its submenus, and again
    /// whenever a submenu is about to open.
    /// </summary>
    private static void WireHotkeyGestures(Avalonia.Controls.NativeMenu menu)
    {
        // Gestures are applied right away to this menu and, through the recursion below, to every
        // nested submenu.
        ApplyHotkeyGestures(menu);

        foreach (var item in menu.Items.OfType<Avalonia.Controls.NativeMenuItem>())
        {
            if (item.Menu is { } submenu)
            {
                // Each submenu recomputes its gestures when it is about to open, so a hotkey
                // changed after the menu was built shows at the next opening.
                submenu.NeedsUpdate += (_, _) => ApplyHotkeyGestures(submenu);
                WireHotkeyGestures(submenu);
            }
        }
    }

    /// <summary>
    /// Shows each command's hotkey as the gesture of its menu item.
    /// </summary>
    private static void ApplyHotkeyGestures(Avalonia.Controls.NativeMenu menu)
    {
        foreach (var item in menu.Items.OfType<Avalonia.Controls.NativeMenuItem>())
        {
            // Items carrying a parameter are skipped, as are items whose command is not an OblaRo
            // command, so their gesture is left as it was.
            if (item.CommandParameter is not null ||
                item.Command is not OblaRo.Commands.ICommand command)
            {
                continue;
            }

            var hotkey = command.Hotkey;
            // A gesture is set only for a valid, non-empty WPF hotkey, and otherwise any earlier
            // gesture is cleared. Key and modifiers are converted by their underlying integer
            // values.
            item.Gesture = hotkey is IWpfHotkey { IsValid: true } wpfHotkey && !hotkey.IsNone
                ? new Avalonia.Input.KeyGesture((Avalonia.Input.Key)wpfHotkey.Key, (Avalonia.Input.KeyModifiers)wpfHotkey.ModifierKeys)
                : null;
        }
    }

    private Avalonia.Controls.NativeMenu BuildRecentCasesMenu()
    {
        var menu = new Avalonia.Controls.NativeMenu();
        // The menu is filled now and again on each NeedsUpdate, so the list reflects the settings
        // at the moment it opens.
        menu.NeedsUpdate += (_, _) => PopulateRecentCasesMenu(menu);
        PopulateRecentCasesMenu(menu);
        return menu;
    }

    private void PopulateRecentCasesMenu(Avalonia.Controls.NativeMenu menu)
    {
        // Items are cleared first so repeated filling never duplicates entries.
        menu.Items.Clear();

        // A snapshot array is taken, so the loop below does not read the settings collection while
        // it is being iterated elsewhere.
        var recentPaths = AppSettings.General.RecentCasePaths.ToArray();
        if (recentPaths.Length == 0)
        {
            menu.Items.Add(new Avalonia.Controls.NativeMenuItem("No Recent Cases")
            {
                IsEnabled = false
            });
        }
        else
        {
            foreach (var path in recentPaths)
            {
                // A trailing separator is trimmed, so a folder path such as /cases/Trial/ shows as
                // Trial. When the name is still empty, as for the path /, the full path is shown.
                var fileName = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar));

                menu.Items.Add(new Avalonia.Controls.NativeMenuItem(
                        string.IsNullOrEmpty(fileName) ? path : fileName)
                {
                    Command = CommandManager.Commands.OpenCase,
                    CommandParameter = path
                });
            }

            menu.Items.Add(new Avalonia.Controls.NativeMenuItemSeparator());
            // Clearing acts on the settings collection, and the placeholder appears the next time
            // the menu is filled.
            menu.Items.Add(new Avalonia.Controls.NativeMenuItem("Clear Menu")
            {
                Command = new MenuActionCommand(() => AppSettings.General.RecentCasePaths.Clear())
            });
        }
    }

    private Avalonia.Controls.NativeMenu BuildPluginReportsMenu()
    {
        var menu = new Avalonia.Controls.NativeMenu();
        // This uses the same self-refreshing pattern as the recent cases menu.
        menu.NeedsUpdate += (_, _) => PopulatePluginReportsMenu(menu);
        PopulatePluginReportsMenu(menu);
        return menu;
    }

    private void PopulatePluginReportsMenu(Avalonia.Controls.NativeMenu menu)
    {
        menu.Items.Clear();

        // With extensions disabled, the menu is left empty.
        if (!Globals.HasFeature_Extensions)
        {
            return;
        }

        var registry = _pluginRegistry.Value;
        // The registry is refreshed on every fill, before the plugin list is read.
        registry.EnsureRefreshed();

        // Only runnable plugins that accept no media.
        var reports = registry.Plugins
            .Where(p => p.CanRun && p.Manifest.Accepts([]))
            .SelectMany(p => p.Manifest.Reports.Select(r => new PluginReportMenuItem(p, r, null)))
            .OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // An empty result gets a disabled placeholder instead of an empty submenu.
        if (reports.Length == 0)
        {
            menu.Items.Add(new Avalonia.Controls.NativeMenuItem("No Extension Reports Installed")
            {
                IsEnabled = false
            });
        }
        else
        {
            // Reports were flattened from every qualifying plugin and sorted by display name
            // ignoring case. Each item carries its PluginReportMenuItem as the parameter for
            // RunPluginReport.
            foreach (var report in reports)
            {
                menu.Items.Add(new Avalonia.Controls.NativeMenuItem(report.DisplayName)
                {
                    Command = CommandManager.Commands.RunPluginReport,
                    CommandParameter = report
                });
            }
        }
    }

    private Avalonia.Controls.NativeMenu BuildWorkspacesMenu()
    {
        var menu = new Avalonia.Controls.NativeMenu();
        menu.NeedsUpdate += (_, _) => PopulateWorkspacesMenu(menu);
        PopulateWorkspacesMenu(menu);
        return menu;
    }

    private void PopulateWorkspacesMenu(Avalonia.Controls.NativeMenu menu)
    {
        menu.Items.Clear();
        // Workspaces from settings are listed first, followed by the navigation service's custom
        // workspaces, which may be null.
        var localWorkspaces = AppSettings.UserInterface.Workspaces.ToArray();
        var localFolderWorkspaces = NavigationService.Workspaces.Custom;

        foreach (var ws in localWorkspaces)
        {
            menu.Items.Add(BuildWorkspaceItem(ws));
        }

        if (localFolderWorkspaces is not null && localFolderWorkspaces.Count > 0)
        {
            // A separator goes between the two groups only when the first group has items.
            if (menu.Items.Count > 0)
            {
                menu.Items.Add(new Avalonia.Controls.NativeMenuItemSeparator());
            }

            foreach (var ws in localFolderWorkspaces)
            {
                menu.Items.Add(BuildWorkspaceItem(ws));
            }
        }

        // The placeholder appears only when both groups are empty.
        if (menu.Items.Count == 0)
        {
            menu.Items.Add(new Avalonia.Controls.NativeMenuItem("No Workspaces")
            {
                IsEnabled = false
            });
        }

        // The separator and the Open Workspace Folder entry are added in every case, after the
        // workspaces or the placeholder.
        menu.Items.Add(new Avalonia.Controls.NativeMenuItemSeparator());
        menu.Items.Add(new Avalonia.Controls.NativeMenuItem("Open Workspace Folder")
        {
            Command = CommandManager.Commands.OpenLocalWorkspaceFolder
        });
    }

    /// <summary>
    /// Each workspace item passes the workspace itself to OpenWorkspace.
    /// </summary>
    private Avalonia.Controls.NativeMenuItem BuildWorkspaceItem(Models.Workspace workspace) => new()
    {
        Header = workspace.Name,
        Command = CommandManager.Commands.OpenWorkspace,
        CommandParameter = workspace,
    };

    /// <summary>
    /// Builds a checkbox item bound both ways to a boolean setting. get and set access the value,
    /// and propertyName selects which PropertyChanged notifications from source refresh the check
    /// mark.
    /// </summary>
    private static Avalonia.Controls.NativeMenuItem BuildSettingsToggle(
        string header,
        INotifyPropertyChanged source,
        string propertyName,
        Func<bool> get,
        Action<bool> set)
    {
        var item = new Avalonia.Controls.NativeMenuItem(header)
        {
            ToggleType = Avalonia.Controls.NativeMenuItemToggleType.CheckBox,
            IsChecked = get()
        };
        // A click flips the value through set(!get()) and then reads it back, so the check mark
        // shows what the setting holds after the write.
        item.Command = new MenuActionCommand(() =>
        {
            set(!get());
            item.IsChecked = get();
        });
        // Changes that source raises for this property, from anywhere, also update the check mark.
        source.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == propertyName)
            {
                item.IsChecked = get();
            }
        };
        return item;
    }

    /// <summary>
    /// A command that runs an action and can always execute.
    /// </summary>
    private sealed class MenuActionCommand(Action action) : System.Windows.Input.ICommand
    {
        /// <summary>
        /// The accessors discard subscriptions and CanExecute is always true, so no change in
        /// executability is ever announced.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => action();
    }

    /// <summary>
    /// Set once placement has been attempted; see SetMainViewInitialPosition.
    /// </summary>
    private bool _isMainViewPositioned;
    /// <summary>
    /// Set once the native quit handler is attached to the desktop lifetime.
    /// </summary>
    private bool _isNativeQuitWired;
    private readonly Lazy<Themes.IThemeManager> _themeManager;
    private readonly Lazy<IPluginRegistry> _pluginRegistry;
    /// <summary>
    /// Pixel bounds of the centered startup splash, null until PositionStartupSplash succeeds.
    /// </summary>
    private Avalonia.PixelRect? _startupSplashBounds;
    /// <summary>
    /// Windows whose traffic-light handlers are already attached. Unlike the restore guard set,
    /// this set belongs to each instance, and entries are not removed when a window closes.
    /// </summary>
    private readonly HashSet<Avalonia.Controls.Window> _trafficLightWindows = [];

    /// <summary>
    /// Gets the interop helper.
    /// </summary>
    public IInteropHelper Interop { get; }

    /// <summary>
    /// The Avalonia top level of the main window, once the main view is bound.
    /// </summary>
    public Avalonia.Controls.TopLevel? AvaloniaTopLevel { get; protected set; }
}
