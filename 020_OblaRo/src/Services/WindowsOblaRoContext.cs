using System.Text;
using System.Windows;
using OblaRo.ViewModels;
using OblaRo.Views;
using ceTe.DynamicPDF.Rasterizer;
using OblaRo.Controls;
using OblaRo.Spatial;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Utils;
using OblaRo.Win32;
using OblaRo.Threading;
using System.Windows.Shell;
using OblaRo.Views.Presentation;

namespace OblaRo.Services;

using Window = System.Windows.Window;
using Thickness = System.Windows.Thickness;

/// <summary>
/// Provides a bridge between the <see cref="Models.ApplicationModel"/> and its underlying platform.
/// </summary>
/// <remarks>
/// This class implements the Windows platform-specific behaviors for the application and provides additional
/// Windows-specific members for external consumption.
/// </remarks>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IWindowsOblaRoContext), typeof(IOblaRoContext), typeof(IAppContext))]
public class WindowsOblaRoContext : WpfOblaRoContext, IWindowsOblaRoContext
{
	#region Fields

	const uint ES_CONTINUOUS = 0x80000000;
	const uint ES_SYSTEM_REQUIRED = 0x00000001;
	const uint ES_DISPLAY_REQUIRED = 0x00000002;

	int _sleepSuppressions;
	bool _isMainViewPositioned;
	
	#endregion

	#region Constructors

	public WindowsOblaRoContext(Lazy<IFileBrowserViewModel> fileBrowserModel,
		Func<IMainViewModel> mainModel,
		Lazy<Settings.IAppSettings> appSettings,
		Lazy<Messaging.IMessenger> messenger,
		Lazy<Threading.IWorkList> workList,
		Lazy<Commands.ICommandManager> commandManager,
		Lazy<IO.IFileManager> fileManager,
		Lazy<IKeyHookService> keyHookService,
		Lazy<Licensing.ILicenseService> licenseService,
		Lazy<Logging.ILogger> logger,
		Lazy<ISystemInfo> systemInfo,
		Lazy<INavigationService> navigationService,
		Lazy<IO.IPaths> paths,
		Lazy<ISplashScreenViewModel> splashScreenModel,
		Lazy<ILicenseActivationViewModel> licenseActivationModel,
		Lazy<Threading.IMainThreadDispatcher> mainThreadDispatcher,
		Lazy<ISignatureValidator> signatureValidator,
		Lazy<ICaseProvider> caseProvider,
		Lazy<IHelpDirectory> help,
		Lazy<IAppDiagnostics> diag,
		Lazy<Services.IUpdatesService> updates)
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
		PdfRasterizer.AddLicense("YOUR-DYNAMICPDF-RASTERIZER-LICENSE-KEY");

		// Sets the process-wide default text encoding when this context is created.
		Globals.DefaultEncoding = Encoding.Latin1;
	}

	#endregion

	#region Methods

	/// <summary>
	/// Ensures that the system will not go to sleep while any consumers of this method are active/undisposed.
	/// </summary>
	public override IDisposable SuppressSystemSleep()
	{
		bool wasAdded = false;

		using (TimedLocker.Lock(SyncLock))
		{
			// Only the first suppression calls the system API; later ones just increase the count.
			wasAdded = _sleepSuppressions == 0;
			_sleepSuppressions++;
		}

		if (wasAdded)
			MainThreadDispatcher.InvokeChecked(() => Kernel32.SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED));

		// Disposing the returned object undoes exactly one suppression.
		return new DeferredAction(DecrementSystemSleepSuppression);
	}

	private void DecrementSystemSleepSuppression()
	{
		bool wasRemoved = false;

		using (TimedLocker.Lock(SyncLock))
		{
			// Only releasing the last suppression restores the normal execution state;
			// ES_CONTINUOUS alone clears the system and display requirements.
			wasRemoved = _sleepSuppressions == 1;
			_sleepSuppressions--;
		}

		if (wasRemoved)
			MainThreadDispatcher.InvokeChecked(() => Kernel32.SetThreadExecutionState(ES_CONTINUOUS));
	}

	/// <inheritdoc />
	public override void SetViewStyles<TView>(TView view)
	{
		base.SetViewStyles(view);

		var chrome = WindowChrome.GetWindowChrome(view) ?? new WindowChrome();
		bool isMaximized = view.WindowState == WindowState.Maximized;
		bool isResizable = view.ResizeMode != ResizeMode.NoResize;

		double captionHeight = 34;
		var nonClientFrameEdges = NonClientFrameEdges.Bottom;
		// Maximized windows get no glass border or resize edge, so the frame does not spill past
		// the screen.
		var glassFrameThickness = new Thickness(isMaximized ? 0 : 1);
		var resizeBorderThickness = new Thickness(isMaximized || !isResizable ? 0 : 4);

		if (view is MainView)
		{
			captionHeight = 38;
			// The main window always keeps a 4-pixel resize border, even when maximized or not
			// resizable.
			resizeBorderThickness = new Thickness(4);
		}
		else if (view is PresentationDisplayView)
		{
			// Presentation display windows have no caption or frame, so content fills the whole
			// window.
			captionHeight = 0;
			nonClientFrameEdges = NonClientFrameEdges.None;
			resizeBorderThickness = new Thickness(0);
		}

		// A new chrome is built rather than modifying the existing one; only its corner radius is
		// carried over.
		chrome = new WindowChrome
		{
			CaptionHeight = captionHeight,
			CornerRadius = chrome.CornerRadius,
			GlassFrameThickness = glassFrameThickness,
			NonClientFrameEdges = nonClientFrameEdges,
			ResizeBorderThickness = resizeBorderThickness,
			UseAeroCaptionButtons = false
		};

		WindowChrome.SetWindowChrome(view, chrome);
	}

	protected override void BindMainView(MainView main)
	{
		base.BindMainView(main);
		// Positioning is tried both here and when the window source is initialized; whichever
		// comes first applies it.
		SetMainViewInitialPosition(main);
	}

	public override void OnWindowSourceInitialized(Window window)
	{
		base.OnWindowSourceInitialized(window);

		if (window is MainView main)
			SetMainViewInitialPosition(main);
	}

	private void SetMainViewInitialPosition(MainView mv)
	{
		// The flag makes the saved placement apply only once, so later calls never move a window
		// the user has already placed.
		if (_isMainViewPositioned)
			return;

		_isMainViewPositioned = true;

		try
		{
			if (TryGetMainViewInitialBounds(out var bounds, out bool isMaximized))
			{
				// Bounds are applied before maximizing, so the window restores to the saved bounds
				// when un-maximized.
				mv.MoveWindow(bounds);

				if (isMaximized)
					mv.WindowState = WindowState.Maximized;
			}
		}
		catch (Exception? e)
		{
			// A failure keeps the default window position instead of stopping startup.
			Log.Warning("Error occurred while setting initial window position.", LogAspect.Section, e.ToString());
		}
	}

	/// <summary>
	/// Gets the initial main window bounds from the persisted main window placement state.
	/// </summary>
	/// <param name="bounds">
	/// When this method returns, contains the validated main window bounds.
	/// </param>
	/// <param name="isMaximized">
	/// When this method returns, <c>true</c> if the main window was persisted in a maximized state;
	/// otherwise, <c>false</c>.
	/// </param>
	/// <returns>
	/// <c>true</c> if persisted main window placement was available and validated; otherwise,
	/// <c>false</c>.
	/// </returns>
	private static bool TryGetMainViewInitialBounds(out ExtentI bounds, out bool isMaximized)
	{
		return MainWindowPlacement.TryGetInitialBounds(Globals.UserInterfaceState.MainWindow, out bounds, out isMaximized);
	}

	#endregion
}
