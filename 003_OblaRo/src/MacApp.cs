/*
 * Boots the application. Startup shows a topmost splash window, but first runs initialization
 * itself: it gives Notifier the UI dispatcher, forces the MvvmCross WPF setup to initialize, and
 * launches the app start on a thread-pool thread. Two flags make initialization run once, and only
 * after the splash path has armed it. A failed app start ends the process after showing an error
 * box.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Services.UnifiedSearch;
using OblaRo.Threading;
using OblaRo.Views;
using MvvmCross;
using MvvmCross.Platforms.Wpf.Views;

namespace OblaRo;

public class MacApp<TSetup, TAppContext> : MvxApplication<TSetup, App<TAppContext>>
    where TSetup : SetupBase<TAppContext>, new()
    where TAppContext : class, IAppContext
{
    /// <summary>
    /// Set just before the splash path calls ApplicationInitialized. Until then, any call to that
    /// method returns without doing anything.
    /// </summary>
    private bool _isInitializationArmed;
    /// <summary>
    /// Latches on the first armed call, so later calls, including any from the framework, return
    /// early.
    /// </summary>
    private bool _isInitialized;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ShowStartupSplash();
    }

    public override void ApplicationInitialized()
    {
        // Only honour this callback while our startup splash is active.
        if (!_isInitializationArmed || _isInitialized) return;
        _isInitialized = true;

        Notifier.Initialize(new WpfDispatcher(Dispatcher, false));
        // Creates or fetches the MvvmCross WPF setup for this dispatcher and main window and
        // initializes it. This must finish before RunStartup resolves IMvxAppStart from the IoC
        // provider.
        MvvmCross.Platforms.Wpf.Core.MvxWpfSetupSingleton.EnsureSingletonAvailable(Dispatcher, MainWindow!).EnsureInitialized();

        // Start the app (show the main window) but didn't call RunAppStart() so need to do it here
        RunAppStart();
    }

    private void ShowStartupSplash()
    {
        var splash = new SplashScreenView
        {
            IsStartupWindow = true,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Topmost = true,
            ShowInTaskbar = false
        };

        // Arming and then calling directly runs initialization synchronously here, before the
        // splash is visible; the guard stops it from running a second time.
        _isInitializationArmed = true;
        ApplicationInitialized();

        // Shown after the app start has been queued, so the splash is up while RunStartup works on
        // a background thread.
        splash.Show();
    }

    // Override RunAppStart() but don't call base because it starts Mvx so is too early
    protected override void RunAppStart(object? hint = null)
        => Task.Run(RunStartup).HandleFaulted(LogAspect.Startup);

    /// <summary>
    /// Starts the app only if IMvxAppStart reports it has not started, so a repeated call does
    /// nothing.
    /// </summary>
    private async Task RunStartup()
    {
        var app = Mvx.IoCProvider.Resolve<MvvmCross.ViewModels.IMvxAppStart>();
        if (!app.IsStarted)
        {
            try
            {
                Log.Info("Running AppStart.", LogAspect.Lifecycle);
                await app.StartAsync();
            }
            catch (Exception ex)
            {
                // If something goes wrong at startup, show it somehow
                // We can't rethrow because it can't handle it, but we still need to fail
                // And there is nothing to catch it so:
                await Dispatcher.InvokeAsync(() =>
                {
                    // The first window found becomes the owner of the message box. Every window
                    // has Topmost cleared, because the splash was created topmost and would
                    // otherwise cover the box.
                    Window? owner = null;
                    // Failures while walking the windows are swallowed, so the error is still
                    // shown and the process still exits.
                    try
                    {
                        foreach (var w in Windows.OfType<Window>())
                        {
                            owner ??= w;
                            // Prevent msg being obscured behind our main/splash windows
                            w.Topmost = false; // won't pump so safe from reentrancy
                        }
                    }
                    catch (Exception)
                    {
                    }
                    Guard.Break();
                    System.Windows.MessageBox.Show(owner, ex.Message, "Error");
                    // Ends the process with exit code 1 from the UI thread, so the await never
                    // resumes and the completion log below is reached only on success.
                    Environment.Exit(1);
                });
            }

            Log.Info("AppStart Complete.", LogAspect.Lifecycle);
        }
    }
}
