/*
 * Implements the Mac navigation service on top of the shared NavigationService: it finds displays
 * and view models, shows native file pickers, refreshes bindings and handles focus. It works with
 * two UI layers at once: WPF-style windows, dispatchers and bindings for views, and the Avalonia
 * TopLevel, screens and storage provider for pickers and screen lookup. The file dialogs and the
 * window scans run their work through a dispatcher, and they turn failures or a missing provider
 * into a negative result instead of throwing. Focus handling adds window activation, keyboard
 * focus and an optional acceleration reset on top of the base behaviour.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Autofac;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CynoNor.Xpf.WpfAbstractions;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Devices;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Printing;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.Presentation;
using OblaRo.Views;
using OblaRo.Views.Presentation;

using Window = System.Windows.Window;

namespace OblaRo.Services;

/// <summary>
/// The attribute marks the class for registration as one shared instance under both
/// IMacNavigationService and INavigationService.
/// </summary>
[ServiceRegistration(CreationPolicy.SingleInstance, typeof(IMacNavigationService), typeof(INavigationService))]
public class MacNavigationService : NavigationService, IMacNavigationService
{
	/// <summary>
	/// Kept lazy so the print context is only resolved when PrintContext is first read.
	/// </summary>
	private readonly Lazy<IPrintContext> _printContext;

	/// <summary>
	/// All dependencies except the print context are handed to the base class.
	/// </summary>
	public MacNavigationService(
		Func<IMessageBoxViewModel> messageDialogFactory,
		Func<IErrorViewModel> errorDetailDialogFactory,
		Func<IEditColorViewModel> editColorDialogFactory,
		IViewPresenter presenter,
		Lazy<IPrintContext> printContext,
		Lazy<IMainViewModel> mainModel,
		Lazy<IMediaBarViewModel> mediaBarModel,
		Lazy<IPresentationContext> presentation,
		Lazy<IWorkspaceManager> workspaceManager,
		Lazy<ICommandManager> commandManager,
		Lazy<IOblaRoContext> oblaRoContext,
		ILifetimeScope lifetimeScope)
		: base(messageDialogFactory, errorDetailDialogFactory, editColorDialogFactory, presenter, mainModel, mediaBarModel, presentation, workspaceManager, commandManager, oblaRoContext, lifetimeScope)
	{
		_printContext = printContext;
	}

	private IPrintContext PrintContext => _printContext.Value;

	/// <summary>
	/// Each of these properties is null when the context is not of the cast type.
	/// </summary>
	public MainView? MainView => (this.OblaRoContext as WpfOblaRoContext)?.MainView;
	public TopLevel? TopLevel => (this.OblaRoContext as MacOblaRoContext)?.AvaloniaTopLevel;


	/// <inheritdoc/>
	public IWpfDisplay? GetDisplay(Visual visual)
	{
		// A visual that is itself a Window is used directly; otherwise its hosting window is
		// looked up.
		Window? window = visual as Window ?? Window.GetWindow(visual);
		if (window is null) return null;

		IReadOnlyArray<IMacDisplay> displays = MacDisplay.AllDisplays;
		// With no displays known, there is nothing to resolve against.
		if (displays.Count == 0) return null;

		// Both stay null unless the Avalonia window is found; Resolve receives whatever was
		// gathered.
		ExtentI? workingArea = null;
		PointI? center = null;
		try
		{
			Avalonia.Controls.Window? la = window.GetAvaloniaWindowForWindow();
			if (la is not null)
			{
				Avalonia.Platform.Screen? screen = la.Screens.ScreenFromWindow(la);
				if (screen is not null)
				{
					// The screen's full bounds, not its working area, become the extent passed on.
					var b = screen.Bounds;
					workingArea = new ExtentI(b.X, b.Y, b.Width, b.Height);
				}

				// FrameSize is nullable, so the client size stands in. For example, position (100,
				// 50) and size 800×600 give the center (500, 350).
				Avalonia.Size size = la.FrameSize ?? la.ClientSize;
				center = new PointI(la.Position.X + (int)(size.Width / 2), la.Position.Y + (int)(size.Height / 2));
			}
		}
		catch (System.Exception ex)
		{
			// A failure during the lookup is logged, and Resolve still runs with the values set
			// before the failure.
			Log.Warning("Could not resolve the display behind a window; using the primary.",
				LogAspect.Platform, ex.ToString());
		}

		return MacDisplay.Resolve(displays, workingArea, center);
	}

	/// <summary>
	/// The last focused matching view model wins; otherwise the first loaded window whose
	/// DataContext matches is returned. The predicate applies to both the focus lookup and the
	/// window scan.
	/// </summary>
	public override async Task<TViewModel?> Find<TViewModel>(Func<TViewModel, bool>? predicate = null) where TViewModel : class
	{
		// The predicate is checked here as well, so a focused model that fails it falls through to
		// the window scan.
		if (TryGetLastFocused<TViewModel>(out TViewModel? model, predicate))
			return model;

		TViewModel? viewModel = await OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
		{
			// Windows are scanned in collection order on the main dispatcher, and the first window
			// whose DataContext matches and passes the predicate wins.
			IEnumerable<Window> loadedWindows = System.Windows.Application.Current.Windows.OfType<Window>();
			foreach (Window window in loadedWindows)
			{
				if (window.DataContext is TViewModel viewModel && (predicate == null || predicate(viewModel)))
				{
					return viewModel;
				}
			}
			return null;
		});

		return viewModel;
	}

	#region File Dialogs
	public override async Task<FileDialogResult> ShowOpenFolderDialog(string? folderPath = null, string? title = null)
	{
		// Picker work runs on the main thread dispatcher through this local function.
		async Task<FileDialogResult> workCore()
		{
			// No top level (for example, a context that is not a MacOblaRoContext) means no
			// picker, and the call reports cancellation.
			if (!TryGetStorageProvider(out var sp))
				return new FileDialogResult(false);

			// When folderPath is null, the picker starts at the user's Desktop.
			FolderPickerOpenOptions options = new FolderPickerOpenOptions
			{
				Title = title ?? "Open",
				AllowMultiple = false,
				SuggestedStartLocation = folderPath is null
					? await sp.TryGetFolderFromPathAsync(Environment.GetFolderPath(Environment.SpecialFolder.Desktop))
					: await sp.TryGetFolderFromPathAsync(folderPath)
			};

			IReadOnlyList<IStorageFolder>? picked = await sp.OpenFolderPickerAsync(options);
			// A null or empty selection counts as a cancelled dialog.
			if (picked is null || picked.Count == 0)
				return new FileDialogResult(false);

			// Each picked folder is mapped to its local filesystem path.
			var paths = picked.SelectToReadOnlyWhereNotNull(r => r?.TryGetLocalPath());
			return new FileDialogResult(true, paths);
		}

		try
		{
			// Any exception from the dispatcher or the picker is reported as a cancelled result.
			return await OblaRoContext.MainThreadDispatcher.InvokeAsync(workCore);
		}
		catch (Exception)
		{
			return new FileDialogResult(false);
		}
	}

	public override async Task<FileDialogResult> ShowSaveFileDialog(IFileFilter filter, string? folderPath = null, string? title = null)
	{
		async Task<FileDialogResult> workCore()
		{
			if (!TryGetStorageProvider(out var sp))
				return new FileDialogResult(false);

			FilePickerSaveOptions options = new FilePickerSaveOptions
			{
				Title = title ?? "Save",
				SuggestedStartLocation = folderPath is null
					? await sp.TryGetFolderFromPathAsync(Environment.GetFolderPath(Environment.SpecialFolder.Desktop))
					: await sp.TryGetFolderFromPathAsync(folderPath),
			};

			IStorageFile? file = await sp.SaveFilePickerAsync(options);
			// A null file (the user cancelled) or a file with no local path both give a negative
			// result.
			string? path = file?.TryGetLocalPath();
			if (path is null)
				return new FileDialogResult(false);

			// The single chosen path is wrapped into a read-only array so the result shape matches
			// the open dialogs.
			return new FileDialogResult(true, path.AsReadOnlyArrayOf());
		}

		try
		{
			return await OblaRoContext.MainThreadDispatcher.InvokeAsync(workCore);
		}
		catch (Exception)
		{
			return new FileDialogResult(false);
		}
	}

	public override async Task<FileDialogResult> ShowOpenFileDialog(IFileFilter filter, string? folderPath = null, string? title = null, bool allowMultiple = false, string? filename = null)
	{
		async Task<FileDialogResult> workCore()
		{
			if (!TryGetStorageProvider(out var sp))
				return new FileDialogResult(false);

			// allowMultiple controls how many files the picker accepts, and each one becomes a
			// path in the result.
			FilePickerOpenOptions options = new FilePickerOpenOptions
			{
				Title = title ?? "Open",
				AllowMultiple = allowMultiple,
				SuggestedFileName = filename,
				SuggestedStartLocation = folderPath is null
					? await sp.TryGetFolderFromPathAsync(Environment.GetFolderPath(Environment.SpecialFolder.Desktop))
					: await sp.TryGetFolderFromPathAsync(folderPath),
			};

			IReadOnlyList<IStorageFile>? picked = await sp.OpenFilePickerAsync(options);
			if (picked is null || picked.Count == 0)
				return new FileDialogResult(false);

			var paths = picked.SelectToReadOnlyWhereNotNull(r => r?.TryGetLocalPath());
			return new FileDialogResult(true, paths);
		}

		try
		{
			return await OblaRoContext.MainThreadDispatcher.InvokeAsync(workCore);
		}
		catch (Exception)
		{
			return new FileDialogResult(false);
		}
	}
	#endregion

	#region Thread and Dispatcher Requests
	public override void SetViewSynchronizationEnabled<T>(IReadOnlyObservableList<T> collection, bool isEnabled)
	{
		collection.SetViewSynchronizationEnabled<T>(isEnabled);
	}
	#endregion

	#region Binding Updates
	public override async Task<bool> UpdateBindings(IViewModel viewModel, BindingUpdateDirection direction = BindingUpdateDirection.Both)
	{
		// No direction, or a platform view that is not a DependencyObject, means there are no
		// bindings to update.
		if (direction == BindingUpdateDirection.None
			|| viewModel.PlatformView is not DependencyObject view)
		{
			return false;
		}

		// Runs on the view's own dispatcher and waits for the update to finish before reporting
		// true.
		await view.Dispatcher.InvokeAsync(() => view.UpdateBindings(direction));
		return true;
	}

	public override async Task<bool> UpdateAllBindings(BindingUpdateDirection direction = BindingUpdateDirection.Both)
	{
		// Only the main view model's view is updated; a null main model returns false.
		var main = this.MainViewModel;
		if (main is null)
		{
			return false;
		}

		return await UpdateBindings(main, direction);
	}

	public override async Task<bool> RefreshView(IViewModel viewModel)
	{
		if (viewModel.ViewType == ViewType.None)
			return false;

		if (viewModel.PlatformView is not DependencyObject element)
		{
			return false;
		}

		// The reset and the wait share one delay, so bindings are updated after 200 ms have
		// passed.
		const int msDelay = 200;
		ResetUIHardwareAcceleration(msDelay: msDelay);
		await Task.Delay(msDelay);

		// Started without awaiting, so RefreshView returns true before the binding update
		// completes.
		_ = UpdateBindings(viewModel, BindingUpdateDirection.Both);
		return true;
	}
	#endregion

	#region Hardware Acceleration
	/// <summary>
	/// Returns an already completed task, so callers continue at once whether or not they await it.
	/// </summary>
	public Task ResetUIHardwareAcceleration(int msDelay = 3000) => Task.CompletedTask;

	public bool IsUIHardwareAccelerationResetRequested { get; protected set; } = false;
	#endregion

	#region NavigationService Focus Methods
	protected override void OnApplicationFocused()
	{
		base.OnApplicationFocused();

		// The reset only happens when the setting is on and the presentation timeline is not
		// playing.
		if (OblaRoContext.AppSettings.UserInterface.ResetUIHardwareAccelerationOnAppFocus)
		{
			bool isPlaying = Presentation.PresentationContent.Timeline.IsPlaying;
			if (!isPlaying)
			{
				ResetUIHardwareAcceleration(msDelay: 200);
			}
		}
	}

	#endregion

	#region INavigationService Focus Methods


	protected override Task<bool> CheckApplicationFocused()
	{
		// Reports true when any open window is active, and false when Application.Current is null
		// inside the dispatcher call.
		var focused = System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
		{
			return System.Windows.Application.Current?.Windows
				.OfType<System.Windows.Window>()
				.Any(w => w.IsActive) == true;
		});
		return focused.Task;
	}

	protected override bool OnFocusRequested(IViewModel viewModel)
	{
		if (viewModel.PlatformView is PresentationDisplayView view)
		{
			// Activation runs on the view's dispatcher and is skipped when the window is already
			// active.
			view.Dispatcher.InvokeChecked(() =>
			{
				if (!view.IsActive)
				{
					view.Activate();
				}
			});
		}
		else if (viewModel is IViewerViewModel && viewModel.PlatformView is FrameworkElement element)
		{
			// Viewer view models get keyboard focus on their element instead of window activation.
			Keyboard.Focus(element);
		}
		// The base handling always runs afterwards, and its result is returned.
		return base.OnFocusRequested(viewModel);
	}

	#endregion

	#region Helper Methods
	private System.Windows.Window? FindOwnerWindow(IViewModel? vm = null)
	{
		// Without an explicit view model, the most recently focused one is used.
		vm ??= FocusHistory.ReadOnly.LastOrDefault();
		return vm?.FindWindow();
	}
	
	private bool TryGetStorageProvider(out IStorageProvider? sp)
	{
		// Fails when there is no Avalonia TopLevel or when it has no storage provider.
		sp = TopLevel?.StorageProvider;
		return sp is not null;
	}
	#endregion
}
