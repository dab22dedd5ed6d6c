using OblaRo.Controls;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Sku;
using OblaRo.Windows.Extensions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace OblaRo.Desktop.Windows;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : WindowsOblaRoApp
{
    /// <summary>
    /// The event name.
    /// </summary>
    private const string UniqueEventName = "{B1F8C9E7-5B3D-4A9B-8F2E-1D5A6C3E4F12}";

    /// <summary>
    /// The mutex name.
    /// </summary>
    private const string UniqueMutexName = "{E3F9A8D6-7C4B-4D2A-9F1E-2B3C4D5E6F78}";

    /// <summary>
    /// The event wait handle.
    /// </summary>
    private EventWaitHandle? _eventWaitHandle;

    /// <summary>
    /// The mutex.
    /// </summary>
    private Mutex? _mutex;

    /// <summary>
    /// Whether to allow multiple instances.
    /// </summary>
    private bool _allowMultiInstance = false;

    /// <summary>
    /// Whether to suppress system info.
    /// </summary>
    private bool _suppressSysInfo = false;

    /// <summary>
    /// Holds an optional theme ID/name from CLI args.
    /// </summary>
    private string? _themeArg = null;

    /// <summary>
    /// Represents the application's entry point
    /// </summary>
    public App()
    {
        Log.Verbose = false;
        // Must run before Globals.Init and SetTheme, which read the flags and options it sets.
        CheckArgs();

        InitializeComponent();

        var isMemberUser = true;

        var skuInfo = new SkuInfo();
        Globals.Init(skuInfo, isMemberUser);
        Globals.SuppressSystemInfo = _suppressSysInfo;

        if (Globals.HasFeature_Telemetry_Diagnostic
            || Globals.HasFeature_Telemetry_ErrorReporting
            || Globals.HasFeature_Telemetry_Feedback)
        {
            DiagnosticsBootstrapper.InitSentry();
        }

        Globals.UserInterfaceState =
            UserInterfaceFile.Read(IO.Paths.DefaultUserInterfaceFile);

        SetTheme(skuInfo.DefaultThemeId);
        SetAccent();
    }

    /// <summary>
    /// Called when startup.
    /// </summary>
    /// <param name="e"></param>
    protected override void OnStartup(StartupEventArgs e)
    {
        // The mutex check is skipped entirely with the multi-instance flag, so such copies neither
        // signal nor listen.
        if (!_allowMultiInstance && !IsOnlyInstance())
        {
            Shutdown();
            return;
        }

        base.OnStartup(e);
    }

    /// <summary>
    /// Implements only one instance.
    /// </summary>
    /// <returns>True=success</returns>
    private bool IsOnlyInstance()
    {
        // The initial-ownership flag is honoured only when the mutex is newly created, so
        // isOnlyInstance is false for every later launch while the first copy keeps _mutex alive.
        _mutex = new Mutex(true, UniqueMutexName, out var isOnlyInstance);
        _eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, UniqueEventName);

        if (!isOnlyInstance)
        {
            // Notify other instance so it could bring itself to foreground.
            _eventWaitHandle.Set();

            // Terminate this instance.
            return false;
        }

        // Listen for others and try to bring this instance to foreground
        var thread = new Thread(() =>
        {
            // AutoReset releases one wait per Set, so each later launch activates the window once;
            // the loop never exits on its own.
            while (_eventWaitHandle.WaitOne())
            {
                // WaitOne returns on a worker thread, so activation must be marshalled to the UI
                // dispatcher.
                Dispatcher
                    .InvokeAsync(() => MainWindow.Activate())
                    .HandleFaulted(LogAspect.System);
            }
        })
        {
            // A background thread does not keep the process alive after Shutdown, even while
            // blocked in WaitOne.
            IsBackground = true
        };

        thread.Start();

        // Tell the caller that
        // the current instance is the only one.
        return true;
    }

    /// <summary>
    /// Checks command line args.
    /// </summary>
    private void CheckArgs()
    {
        var args = Environment.GetCommandLineArgs();

        Globals.LaunchOptions = LaunchOptions.Parse(args);
        
        // Flags are matched exactly and case-sensitively; unknown ones are left to LaunchOptions.
        for (var i = 1; i < args.Length; i++) // args[0] is the path to the app itself
        {
            var arg = args[i];
            // Empty when the flag is last, so a trailing theme flag is ignored.
            var value = i + 1 < args.Length ? args[i + 1] : string.Empty;

            if (arg is "--multiinstance" or "-m")
            {
                _allowMultiInstance = true;
            }
            else if (arg is "--no-sysinfo" or "-ns")
            {
                _suppressSysInfo = true;
            }
            else if (arg is "--ui-theme" or "-ui")
            {
                if (!string.IsNullOrEmpty(value))
                {
                    _themeArg = value;
                    // Skip the consumed value so a theme name is not read as a flag.
                    i++;
                }
            }
        }
    }

    /// <summary>
    /// Sets the accent.
    /// </summary>
    private static void SetAccent()
    {
        if (!Globals.HasFeature_UI_Themes)
        {
            return;
        }

        // A launch option overrides the saved accent; with neither set the current accent stays.
        var accent = Globals.LaunchOptions.ThemeAccent
            ?? Globals.UserInterfaceState.ThemeAccent;

        if (accent is not null)
        {
            ThemeManager.SetAccent(accent);
        }
    }

    /// <summary>
    /// Sets the theme.
    /// </summary>
    /// <param name="defaultThemeId">The theme to use when no theme arg / persisted theme is available.</param>
    /// <returns>The theme id that was applied (the default when neither a theme arg nor a
    /// persisted theme is present; otherwise the id from the arg / settings file as read).</returns>
    private string SetTheme(string defaultThemeId)
    {
        // A command-line theme wins over the saved one; a null saved id becomes empty so the
        // default check below applies.
        var themeId = string.IsNullOrEmpty(_themeArg)
            ? Globals.UserInterfaceState.ThemeId ?? string.Empty 
            : _themeArg.Trim();

        // Whitespace-only ids from either source fall back to the SKU default.
        if(string.IsNullOrWhiteSpace(themeId))
        {
            themeId = defaultThemeId;
        }

        return ThemeManager.SetTheme(themeId);
    }
}
