using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Views;

namespace OblaRo;

/// <summary>The WPF-based platform-specific implementation of <see cref="Application"/> for Windows-based operating systems.</summary>
/// <remarks>Ensures that an application initialization method is called after the <see cref="Application.MainWindow"/> is loaded.</remarks>
public class WindowsApp<TSetup, TAppContext> : System.Windows.Application where TSetup: SetupBase<TAppContext>, new()
                                                                 where TAppContext: class, IAppContext
{
    /// <summary>Marks the beginning of the host's window, so that only a startup failure shows the startup message.</summary>
    private Boolean _isInitializationArmed,
                    _isInitialized;

    /// <summary>
    /// An Int32 for Interlocked; 0 until StartApp first runs.
    /// </summary>
    private Int32 _isAppStarted;

    /// <summary>Shows the splash before the main window is assigned, then initializes the application.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // inform the user why OblaRo can't start if it's run on a 32-bit OS
        if (IntPtr.Size == 4)
        {
            var productName = Globals.Platform.Runtime.GetName(false);

            _ = System.Windows.MessageBox.Show("OblaRo can't start because this version does not work on a 32-bit operating system. OblaRo will now close." + Str.Nl2 + " " + productName);
            // The process ends here, so base startup and the splash never run.
            Environment.Exit(1);
        }

        base.OnStartup(e);

        ShowStartupSplash();
    }

    /// <summary>Called after the OblaRo host is initialized to start the services configured in the <typeparamref name="TSetup"/> startup type.</summary>
    public virtual void ApplicationInitialized()
    {
        // Runs at most once, and only after ShowStartupSplash arms it. Earlier calls return
        // without effect.
        if (!this._isInitializationArmed || this._isInitialized)
            return;

        // Set before the work starts, so a rethrown failure cannot lead to a second
        // initialization.
        this._isInitialized = true;

        // install the notifier and the primary services
        try
        {
            Notifier.Initialize(new WpfDispatcher(this.Dispatcher, false));
            // Here MainWindow is the splash, because WPF assigns the first window created on the
            // application thread.
            this._setup.InitializePrimary(this.MainWindow!);
        }
        catch (Exception e) when (!Debugger.IsAttached)
        {
            StartupFailure.Show(e);
            // Show marked the exception, so the unhandled-exception handler will not present it
            // again.
            throw;
        }

        // the secondary initialization runs in the background; the application starts once it completes
        var secondary = this._setup.InitializeSecondaryAsync();
        // Under a debugger no reporter is passed, so a secondary fault propagates out of
        // StartAfter to HandleFaulted.
        var report = Debugger.IsAttached ? null : (Action<Exception>?) this.ReportSecondaryFailure;

        // Awaiting on the pool keeps the UI thread free, and StartApp runs off the UI thread.
        _ = Task.Run(() => StartupFailure.StartAfter(secondary, this.StartApp, report)).HandleFaulted(LogAspect.Startup);
    }

    private void ReportSecondaryFailure(Exception exception)
    {
        // Capturing keeps the original stack trace for the rethrow on the dispatcher.
        var captured = ExceptionDispatchInfo.Capture(exception);

        this.Dispatcher.BeginInvoke(() =>
        {
            StartupFailure.Show(exception, this.MainWindow);
            captured.Throw();
        });
    }

    private void StartApp()
    {
        // The exchange lets only the first caller run the start, even if calls overlap.
        if (Interlocked.Exchange(ref this._isAppStarted, 1) == 0)
            this.RunAppStart();
    }

    /// <summary>Shows the OblaRo logo centered over the main window's initial placement before the UI continues initializing.</summary>
    private void ShowStartupSplash()
    {
        var splash = new SplashScreenView
        {
            IsStartupWindow = true,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Topmost = true,
            ShowInTaskbar = false
        };

        // Placement runs once the window handle exists but before the window appears, so the
        // splash never shows at a default position first.
        splash.SourceInitialized += this.HandleStartupSplashSourceInitialized;

        // initialize while the splash is the application's main window, before it is shown
        this._isInitializationArmed = true;
        this.ApplicationInitialized();

        splash.Show();
    }

    private void HandleStartupSplashSourceInitialized(Object? sender, EventArgs e)
    {
        if (sender is not SplashScreenView splash)
            return;

        // Unsubscribed at once so placement runs only once per splash.
        splash.SourceInitialized -= this.HandleStartupSplashSourceInitialized;

        // treat splash placement as cosmetic so a placement failure can't prevent the window from appearing at all
        try
        {
            if (MainWindowPlacement.TryGetSplashAnchor(Globals.UserInterfaceState.MainWindow, out var anchor)
                && MainWindowPlacement.TryGetCenteredBounds(anchor,
                                                            splash.Width,
                                                            splash.Height,
                                                            out var bounds))
            {
                splash.MoveWindow(bounds);
            }
        }
        catch (Exception ex)
        {
            Log.Warning("Error occurred while setting the splash screen's initial position.",
                        LogAspect.Placement,
                        ex.ToString());
        }
    }

    private void RunAppStart() => _ = Task.Run(this.RunStartup).HandleFaulted(LogAspect.Startup);

    /// <summary>
    /// The watch stops before StartAppAsync, so its failures are reported only by the catch below.
    /// </summary>
    private async Task RunStartup()
    {
        // the failure watch covers only the startup
        StartupFailure.StopWatching();

        if (!this._setup.IsAppStarted)
        {
            try
            {
                Log.Info("Running AppStart.", LogAspect.Session);
                await this._setup.StartAppAsync();
            }
            catch (Exception exception)
            {
                Window? owner = null;

                await this.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // the first open window owns the notice, and no window may stay on top of it
                        foreach (var w in this.Windows.OfType<Window>())
                        {
                            // The first open window becomes the owner of the notice.
                            owner ??= w;
                            w.Topmost = false;
                        }
                    }
                    catch (Exception)
                    {
                        // best-effort - never allow the window loss to become the next startup exception
                    }

                    Guard.Break();

                    // Load failures get the policy-aware description; any other failure shows only
                    // its message.
                    if (StartupFailure.FindLoadFailure(exception) != null)
                        StartupFailure.Show(exception, owner);
                    else
                        _ = System.Windows.MessageBox.Show(owner, exception.Message, "Error");

                    Environment.Exit(0);
                });
            }

            Log.Info("AppStart Complete.", LogAspect.Session);
        }
    }

    /// <summary>
    /// Field initializers run before OnStartup, so the setup exists when ApplicationInitialized
    /// first uses it.
    /// </summary>
    private readonly TSetup _setup = new();
}
