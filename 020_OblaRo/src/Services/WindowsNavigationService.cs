/*
 * Implements the Windows side of the navigation service: it finds the monitor showing a visual,
 * runs folder, open and save dialogs, opens the printer driver's document-properties dialog, and
 * handles focus and render-mode resets. Each public dialog method moves onto the main-thread
 * dispatcher and calls a private builder, which sets up a WPF dialog and gives it the window of
 * the most recently focused view model as owner. Printing reads the main window handle on the
 * application dispatcher, then converts the print ticket to a DEVMODE and back on the print
 * context's dispatcher. Focus events can switch the process render mode to software and back, and
 * focus requests activate presentation windows or give keyboard focus to viewer views.
 */
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Controls;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Printing;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.Presentation;
using OblaRo.Views;
using OblaRo.Views.Presentation;
using OblaRo.Win32;
using Autofac;
using WinForms = System.Windows.Forms;
using OpenFolderDialog = Microsoft.Win32.OpenFolderDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using OblaRo.IO;
using Window = System.Windows.Window;
using System.IO;
using OblaRo.Collections;
using OblaRo.Devices;

namespace OblaRo.Services;

/// <summary>
/// Provides Windows-specific view resolution and display navigation services.
/// </summary>
/// <remarks>
/// This class extends <see cref="NavigationService"/> to support Windows-specific display topology. It uses Win32 monitor
/// functions to map visual elements to displays.
/// </remarks>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IWindowsNavigationService), typeof(INavigationService))]
public class WindowsNavigationService : NavigationService, IWindowsNavigationService
{
	#region Fields

	/// <summary>
	/// Held lazily so the print context is resolved only the first time PrintContext is read.
	/// </summary>
	readonly Lazy<IPrintContext> _printContext;

	#endregion

	#region Constructors

	public WindowsNavigationService(Func<IMessageBoxViewModel> messageDialogFactory, Func<IErrorViewModel> errorDetailDialogFactory, Func<IEditColorViewModel> editColorDialogFactory,
		IViewPresenter presenter, Lazy<IPrintContext> printContext, Lazy<IMainViewModel> mainModel,
		Lazy<IMediaBarViewModel> mediaBarModel, Lazy<IPresentationContext> presentation, Lazy<IWorkspaceManager> dock,
		Lazy<Commands.ICommandManager> commandManager, Lazy<IOblaRoContext> oblaRoContext, ILifetimeScope lifetimeScope)
		: base(
			messageDialogFactory, errorDetailDialogFactory, editColorDialogFactory, presenter, mainModel, mediaBarModel, presentation, dock, commandManager, oblaRoContext, lifetimeScope)
	{
		_printContext = printContext;
	}

	#endregion

	#region Properties

	private IPrintContext PrintContext => _printContext.Value;

	/// <summary>
	/// Gets the application's main view.
	/// </summary>
	public MainView MainView => (OblaRoContext as WpfOblaRoContext)?.MainView;

	/// <summary>
	/// Gets a value indicating whether hardware UI acceleration has been reset and a reset request is pending.
	/// </summary>
	public bool IsUIHardwareAccelerationResetRequested
	{
		get;
		protected set;
	}

	#endregion

	#region Methods

	/// <summary>
	/// Gets the <see cref="IDisplay"/> instance associated with the specified element.
	/// </summary>
	/// <param name="visual">The element to get the display for.</param>
	/// <returns>The corresponding display, if any.</returns>
	public IWpfDisplay GetDisplay(Visual visual)
	{
		// A visual that has no Win32 window yet gives a handle of 0, and the method then returns
		// null instead of asking Win32.
		nint hwnd = visual.GetIWin32Window()?.Handle ?? 0;

		if (hwnd == 0)
			return null;

		var displays = WindowsDisplay.AllDisplays.ToReadOnly();
		// MONITOR_DEFAULTTONEAREST maps a window that lies off every screen to the closest
		// monitor, so a monitor handle is still returned.
		var hmonitor = User32.MonitorFromWindow(hwnd, User32.MonitorOptions.MONITOR_DEFAULTTONEAREST);

		// Null when no known display has this monitor handle; SingleOrDefault throws if more than
		// one does.
		return displays.SingleOrDefault(d => d.MonitorHandle == hmonitor);
	}

	/// <inheritdoc />
	public override async Task<TViewModel> Find<TViewModel>(Func<TViewModel, bool> predicate = null)
	{
		// The most recently focused match wins; only when there is none are the open windows
		// scanned, in Application.Windows order, for the first DataContext of the right type that
		// passes the predicate.
		if (TryGetLastFocused(out TViewModel lastFocused, predicate))
			return lastFocused;

		// Try find the *first* view of this type.
		return await OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
		{
			// Application.Windows is read on the main thread because WPF objects may only be
			// touched from their owning thread.
			return System.Windows.Application.Current.Windows.OfType<Window>()
				.Select(w => w.DataContext as TViewModel)
				.FirstOrDefault(vm => vm != null && (predicate == null || predicate(vm)));
		});
	}

	/// <inheritdoc />
	public override async Task<FileDialogResult> ShowOpenFolderDialog(string folderPath = null, string title = null)
	{
		// The dialog is built and shown on the main thread; the returned task completes once the
		// user closes it.
		return await OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
		{
			return ShowOpenFolderDialogInternal(folderPath, title);
		});
	}
	
	/// <inheritdoc />
	public override async Task<FileDialogResult> ShowSaveFileDialog(IFileFilter filter, string folderPath = null, string title = null)
	{
		return await OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
		{
			return ShowSaveFileDialogInternal(filter, folderPath, title);
		});
	}
	
	/// <inheritdoc />
	public override async Task<FileDialogResult> ShowOpenFileDialog(IFileFilter filter, string folderPath = null,
		string title = null, bool allowMultiple = false, string filename = null)
	{
		return await OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
		{
			return ShowOpenFileDialogInternal(filter, folderPath, title, allowMultiple, filename);
		});
	}

	/// <inheritdoc />
	public override void SetViewSynchronizationEnabled<T>(IReadOnlyObservableList<T> collection, bool isEnabled)
	{
		collection.SetViewSynchronizationEnabled(isEnabled);
	}

	/// <inheritdoc />
	public override async Task<bool> UpdateBindings(IViewModel viewModel, BindingUpdateDirection direction = BindingUpdateDirection.Both)
	{
		// A None direction or a view model without a WPF view returns false without dispatching;
		// otherwise the push runs on the dispatcher that owns the view.
		if (direction != BindingUpdateDirection.None && viewModel.PlatformView is DependencyObject view)
		{
			await view.Dispatcher.InvokeAsync(() =>
			{
				view.UpdateBindings(direction);
			});

			return true;
		}

		return false;
	}

	/// <inheritdoc />
	public override async Task<bool> UpdateAllBindings(BindingUpdateDirection direction = BindingUpdateDirection.Both)
	{
		// False when there is no main view model, so nothing is refreshed.
		if (MainViewModel is not { } mainViewModel)
			return false;

		return await UpdateBindings(mainViewModel, direction);
	}

	/// <inheritdoc />
	public async Task<PrintTicket> ShowPrintDocumentProperties(PrintQueue queue, PrintTicket ticket, Window owner = null)
	{
		// The owner handle is read on the application dispatcher; Guard throws when no main window
		// exists.
		var hwnd = await System.Windows.Application.Current.Dispatcher.InvokeAsyncChecked(() =>
		{
			var mainWindow = WindowHelper.FindMainWindow();
			Guard.IsNotNull(mainWindow, "main");
			return new WindowInteropHelper(mainWindow).Handle;
		}, DispatcherPriority.Normal);

		await PrintContext.Dispatcher.InvokeAsyncChecked(() =>
		{
			var ptc = new PrintTicketConverter(queue.Name, queue.ClientPrintSchemaVersion);

			var pDevMode = ptc.ConvertPrintTicketToDevMode(ticket, BaseDevModeType.UserDefault);
			// The DEVMODE byte array is pinned so it cannot move while the native call reads and
			// writes it through pBuf.
			var pinnedDevMode = GCHandle.Alloc(pDevMode, GCHandleType.Pinned);

			try
			{
				var pBuf = pinnedDevMode.AddrOfPinnedObject();

				// DM_IN_BUFFER starts the driver from the given settings, DM_PROMPT shows its
				// dialog and DM_OUT_BUFFER writes the user's choices back, which is why the same
				// buffer is passed as input and output.
				const Winspool.fMode flags = Winspool.fMode.DM_IN_BUFFER | Winspool.fMode.DM_PROMPT | Winspool.fMode.DM_OUT_BUFFER;
				var resultCode = Winspool.DocumentProperties(hwnd, IntPtr.Zero, queue.Name, pBuf, pBuf, flags);

				// Any result other than IDOK, such as cancel or an error, leaves ticket as passed
				// in, and the caller gets the original ticket back.
				if (resultCode != WinUser.IDOK)
					return false;

				// The pinned array now holds the edited settings, so converting it yields the
				// user's choices.
				ticket = ptc.ConvertDevModeToPrintTicket(pDevMode);
			}
			finally
			{
				// Runs even when the driver call or the conversion throws, so the handle is always
				// released.
				pinnedDevMode.Free();
			}

			return true;
		});

		return ticket;
	}
	
	/// <summary>
	/// Redraws a shown view: the render pipeline is reset, then the view's bindings are pushed again
	/// once the reset has run. False when the view model has no WPF view.
	/// </summary>
	public override async Task<bool> RefreshView(IViewModel viewModel)
	{
		if (viewModel.PlatformView is not DependencyObject)
			return false;

		// The reset waits msDelay, switches to software rendering for 100 ms, then back; neither
		// task is awaited, and the bindings push is started after the same 200 ms.
		const int msDelay = 200;
		_ = ResetUIHardwareAcceleration(msDelay);
		await Task.Delay(msDelay);

		_ = UpdateBindings(viewModel, BindingUpdateDirection.Both);
		return true;
	}

	/// <summary>
	/// Resets the default hardware acceleration for UI rendering.
	/// </summary>
	public Task ResetUIHardwareAcceleration(int msDelay = 3000)
	{
		return OblaRoContext.MainThreadDispatcher.InvokeAsync(async () =>
		{
			try
			{
				IsUIHardwareAccelerationResetRequested = false;
				await Task.Delay(msDelay);

				// ProcessRenderMode applies to every window in the process, so this toggle affects
				// all open views at once.
				RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
				await Task.Delay(100);

				RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default;

				Log.Info("Reset hardware acceleration.");
			}
			catch (Exception? e)
			{
				Log.Warning("Error occurred during hardware acceleration auto-reset.", details: e.ToString());
			}
		});
	}

	protected override void OnApplicationFocused()
	{
		base.OnApplicationFocused();

		// Skipped while the presentation timeline is playing, so the software-only interval does
		// not fall during playback.
		if (OblaRoContext.AppSettings.UserInterface.ResetUIHardwareAccelerationOnAppFocus
			&& !Presentation.PresentationContent.Timeline.IsPlaying)
		{
			_ = ResetUIHardwareAcceleration(200);
		}
	}

	protected override Task<bool> CheckApplicationFocused()
	{
		return System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
		{
			// True when any of the application's windows is active.
			return System.Windows.Application.Current.Windows.OfType<Window>().Any(w => w.IsActive);
		}).Task;
	}

	protected override bool OnFocusRequested(IViewModel viewModel)
	{
		// Presentation windows are activated on their own dispatcher, viewer views get keyboard
		// focus, and the base behaviour runs in every case.
		if (viewModel.PlatformView is PresentationDisplayView presentationView)
		{
			presentationView.Dispatcher.InvokeChecked(() =>
			{
				// This is important to avoid pinch render mode reverting to software for some reason
				//  when porting a viewer to a display connected via DisplayPort.

				if (!presentationView.IsActive)
					presentationView.Activate();
			}, DispatcherPriority.Normal);
		}
		else if (viewModel is IViewerViewModel)
		{
			if (viewModel.PlatformView is FrameworkElement element)
				System.Windows.Input.Keyboard.Focus(element);
		}

		return base.OnFocusRequested(viewModel);
	}

	private FileDialogResult ShowOpenFolderDialogInternal(string folderPath, string title)
	{
		var dlg = new OpenFolderDialog();

		// A missing or nonexistent folder is ignored and the dialog keeps its default start
		// location.
		if (folderPath != null && Directory.Exists(folderPath))
			dlg.InitialDirectory = folderPath;

		if (title != null)
			dlg.Title = title;

		// The dialog counts as confirmed only when ShowDialog returns true; false or null gives an
		// unsuccessful result.
		if (dlg.ShowDialog(FindOwnerWindow()) != true)
			return new FileDialogResult(false);

		return new FileDialogResult(true, dlg.FolderName.AsReadOnlyArrayOfWhereNotNull());
	}

	private FileDialogResult ShowSaveFileDialogInternal(IFileFilter filter, string folderPath, string title)
	{
		var dlg = new SaveFileDialog();

		if (folderPath != null)
		{
			// A relative prefix is resolved against the current directory: with current directory
			// D and ".\out\a.pdf", folderPath becomes D\out\a.pdf.
			if (folderPath.StartsWith(@".\") || folderPath.StartsWith("./"))
				folderPath = Path.Combine(Environment.CurrentDirectory, folderPath.Substring(2));

			// An existing directory is opened directly; anything else is split, e.g. "out\a.pdf"
			// gives "out" as start folder when it exists, and "a.pdf" as the proposed name even
			// when it does not.
			if (Directory.Exists(folderPath))
			{
				dlg.InitialDirectory = folderPath;
			}
			else
			{
				var directory = Path.GetDirectoryName(folderPath);

				if (!directory.IsNullOrEmpty() && Directory.Exists(directory))
					dlg.InitialDirectory = directory;

				dlg.FileName = Path.GetFileName(folderPath);
			}
		}

		if (filter != null)
		{
			dlg.Filter = filter.ToString();

			if (filter.HasDefaultExtension)
			{
				// AddExtension with DefaultExt appends the filter's default extension when the
				// user types a name without one.
				dlg.AddExtension = true;
				dlg.DefaultExt = filter.DefaultExtension;
			}
		}

		if (title != null)
			dlg.Title = title;

		if (dlg.ShowDialog(FindOwnerWindow()) != true)
			return new FileDialogResult(false);

		return new FileDialogResult(true, dlg.FileName.AsReadOnlyArrayOfWhereNotNull());
	}

	private FileDialogResult ShowOpenFileDialogInternal(IFileFilter filter, string folderPath, string title, bool allowMultiple, string filename)
	{
		var dlg = new OpenFileDialog();

		if (folderPath != null && Directory.Exists(folderPath))
			dlg.InitialDirectory = folderPath;

		if (filename != null)
			dlg.FileName = filename;

		if (filter != null)
		{
			dlg.Filter = filter.ToString();

			if (filter.HasDefaultExtension)
			{
				dlg.AddExtension = true;
				dlg.DefaultExt = filter.DefaultExtension;
			}
		}

		if (title != null)
			dlg.Title = title;

		// Multiselect follows allowMultiple, and the result below reads FileNames or FileName to
		// match.
		dlg.Multiselect = allowMultiple;

		if (dlg.ShowDialog(FindOwnerWindow()) != true)
			return new FileDialogResult(false);

		return allowMultiple ? new FileDialogResult(true, dlg.FileNames.AsReadOnlyArray()) : new FileDialogResult(true, dlg.FileName.AsReadOnlyArrayOfWhereNotNull());
	}

	private Window FindOwnerWindow(IViewModel vm = null)
	{
		// An explicit view model wins; otherwise the last focus-history entry is used, and an
		// empty history gives a null owner.
		var owner = vm ?? FocusHistory.ReadOnly.LastOrDefault();
		return owner?.FindWindow();
	}
	#endregion
}
