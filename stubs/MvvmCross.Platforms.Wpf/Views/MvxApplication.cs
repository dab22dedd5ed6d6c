// Stand-in for MvvmCross' WPF platform (not served here): the WPF application. On its first
// activation it calls ApplicationInitialized, which initializes the registered setup around the main
// window and runs the app start.
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.ViewModels;
using Application = System.Windows.Application;

namespace MvvmCross.Platforms.Wpf.Views;

public abstract class MvxApplication : Application
{
	private bool _activated;

	public static void RegisterSetupType<TMvxWpfSetup>()
		where TMvxWpfSetup : MvxWpfSetup, new() =>
		MvxWpfSetupSingleton.RegisterSetupType(typeof(TMvxWpfSetup));

	/// <summary>Initializes the setup around the main window, then runs the app start.</summary>
	public virtual void ApplicationInitialized()
	{
		if (MainWindow is null)
			return;

		MvxWpfSetupSingleton.EnsureSingletonAvailable(Dispatcher, MainWindow).EnsureInitialized();
		RunAppStart();
	}

	/// <summary>Starts the app start registered by the app, unless it has started.</summary>
	protected virtual void RunAppStart(object? hint = null)
	{
		var appStart = Mvx.IoCProvider?.Resolve<IMvxAppStart>();
		if (appStart is { IsStarted: false })
			appStart.Start(hint);
	}

	protected override void OnActivated(EventArgs e)
	{
		base.OnActivated(e);
		if (_activated)
			return;

		_activated = true;
		ApplicationInitialized();
	}
}
