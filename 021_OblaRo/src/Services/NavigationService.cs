/*
 * Shows view models through an injected presenter, lets callers await dialog results, and keeps an
 * ordered focus history that drives hotkey focus and lookups of the most recently focused view
 * model. Show runs Navigate on the thread pool and records the running task, so repeated calls for
 * the same dialog share it. Navigate<TResult> gives each dialog a TaskCompletionSource, and Close
 * later completes it with the result. Error and color dialogs come from injected factories, and
 * one error dialog instance is shared so that concurrent errors collect in a single window.
 * Subclasses supply the platform file dialogs, focus checks and binding updates.
 */
namespace OblaRo.Services;

using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.ViewModels.Presentation;
using OblaRo.Messaging;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Threading;
using OblaRo.Views;
using System;

/// <summary>
/// Assists with switching between view models and getting file open/save/data from
/// the user.
/// </summary>
public abstract class NavigationService : ServiceBase, INavigationService
{
    /// <summary>
    /// Root scope from which CreateScoped starts a child scope for each dialog.
    /// </summary>
    private readonly ILifetimeScope _lifetimeScope;
    private readonly Func<IMessageBoxViewModel> _messageDialogFactory;
    private readonly Func<IErrorViewModel> _errorDialogFactory;
    private readonly Func<IEditColorViewModel> _editColorDialogFactory;
    /// <summary>
    /// Lazy services are resolved on first access of their matching property, not at construction.
    /// </summary>
    private readonly Lazy<IPresentationContext> _presentation;
    private readonly Lazy<IMediaBarViewModel> _mediaBarModel;
    private readonly Lazy<IMainViewModel> _mainModel;
    private readonly Lazy<ICommandManager> _commandManager;
    private readonly Lazy<IWorkspaceManager> _dock;
    /// <summary>
    /// Error dialog that ShowErrorDialog calls are currently collecting into; read and written
    /// under SyncLock and cleared again by a call that used it.
    /// </summary>
    private IErrorViewModel _lastError = null!;
    private IViewModel _hotkeyFocusedViewModel = null!;
    private bool _isApplicationFocused = true;

    /// <summary>
    /// Focused view models, ordered from oldest to newest; SetFocus moves a view model to the end
    /// on each gain, so the last matching entry is the most recent one.
    /// </summary>
    protected IndexedList<IViewModel> FocusHistory { get; } = [];

    protected NavigationService(
        Func<IMessageBoxViewModel> messageDialogFactory,
        Func<IErrorViewModel> errorDialogFactory,
        Func<IEditColorViewModel> editColorDialogFactory,
        IViewPresenter presenter,
        Lazy<IMainViewModel> mainModel,
        Lazy<IMediaBarViewModel> mediaBarModel,
        Lazy<IPresentationContext> presentation,
        Lazy<IWorkspaceManager> dock,
        Lazy<ICommandManager> commandManager,
        Lazy<IOblaRoContext> oblaRoContext,
        ILifetimeScope lifetimeScope)
        : base(oblaRoContext)
    {
        _messageDialogFactory = messageDialogFactory;
        _errorDialogFactory = errorDialogFactory;
        _editColorDialogFactory = editColorDialogFactory;
        _lifetimeScope = lifetimeScope;
        _mainModel = mainModel;
        _mediaBarModel = mediaBarModel;
        _presentation = presentation;
        _commandManager = commandManager;
        _dock = dock;
        Presenter = presenter;
    }

    #region Properties

    protected IViewPresenter Presenter { get; }

    protected ICommandManager CommandManager => _commandManager.Value;

    /// <summary>
    /// True only while the hotkey target is the presentation display.
    /// </summary>
    public bool IsPresentationFocused => HotkeyFocusedViewModel is IPresentationDisplayViewModel;

    public bool IsApplicationFocused
    {
        get => _isApplicationFocused;
        protected set
        {
            var oldValue = false;
            // SetProperty returns false when the value is unchanged, so repeated assignments raise
            // no notification and do not rerun OnApplicationFocused.
            if (!Notifier.SetProperty(ref _isApplicationFocused, value, ref oldValue))
                return;

            // The hook runs only on a transition to focused, before the change notification is
            // raised.
            if (value)
                OnApplicationFocused();

            OnPropertyChanged(nameof(IsApplicationFocused));
        }
    }

    public IViewModel HotkeyFocusedViewModel
    {
        get => _hotkeyFocusedViewModel;
        protected set
        {
            IViewModel oldValue = null!;
            if (!Notifier.SetProperty(ref _hotkeyFocusedViewModel, value, ref oldValue))
                return;

            OnPropertyChanged(nameof(HotkeyFocusedViewModel));
        }
    }

    public IMainViewModel MainViewModel => _mainModel.Value;

    public IMediaBarViewModel MediaBar => _mediaBarModel.Value;

    public IPresentationContext Presentation => _presentation.Value;

    public IWorkspaceManager Workspaces => _dock.Value;

    #endregion

    #region Util Methods

    public abstract Task<TViewModel?> Find<TViewModel>(Func<TViewModel, bool>? predicate = null)
        where TViewModel : class, IViewModel;

    public abstract Task<FileDialogResult> ShowOpenFolderDialog(
        string? folderPath = null,
        string? title = null);

    public abstract Task<FileDialogResult> ShowOpenFileDialog(
        IFileFilter filter,
        string? folderPath = null,
        string? title = null,
        bool allowMultiple = false,
        string? filename = null);

    public abstract Task<FileDialogResult> ShowSaveFileDialog(
        IFileFilter filter,
        string? folderPath = null,
        string? title = null);

    public abstract void SetViewSynchronizationEnabled<T>(IReadOnlyObservableList<T> collection, bool isEnabled);

    public abstract Task<bool> UpdateBindings(
        IViewModel viewModel,
        BindingUpdateDirection direction = BindingUpdateDirection.Both);

    public abstract Task<bool> UpdateAllBindings(BindingUpdateDirection direction = BindingUpdateDirection.Both);

    public abstract Task<bool> RefreshView(IViewModel viewModel);

    protected abstract Task<bool> CheckApplicationFocused();

    public ILifetimeScoped<TViewModel> CreateScoped<TViewModel>()
        where TViewModel : class, IDialogViewModel
    {
        // Each call gets its own child scope, handed to LifetimeScoped together with the view
        // model, so the view model's dependencies are resolved inside that scope rather than the
        // root.
        var scope = _lifetimeScope.BeginLifetimeScope();
        var viewModel = scope.Resolve<TViewModel>();
        return new LifetimeScoped<TViewModel>(viewModel, scope);
    }

    public ILifetimeScoped<TViewModel> CreateScoped<TViewModel>(ICaseContext caseContext)
        where TViewModel : class, ICaseScopedViewModel, IDialogViewModel
    {
        var scope = _lifetimeScope.BeginLifetimeScope();
        // Resolving a Func<ICaseContext, TViewModel> lets the container build the view model with
        // caseContext supplied as an argument, while other dependencies come from the child scope.
        var factory = scope.Resolve<Func<ICaseContext, TViewModel>>();
        var viewModel = factory(caseContext);
        return new LifetimeScoped<TViewModel>(viewModel, scope);
    }

    // Tracks pending show operations and the TaskCompletionSource for dialog results
    private readonly Dictionary<IViewModel, Task> _pendingShows = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// _pendingShows compares keys by reference and holds them until the show ends; this weak
    /// table, by contrast, does not keep a dialog view model alive.
    /// </summary>
    private readonly ConditionalWeakTable<IViewModel, TaskCompletionSource<object>> _dialogResults = new();

    public async Task<TResult> Show<TResult>(IDialogViewModel<TResult> viewModel)
    {
        Task<TResult>? task;

        // It's possible the view model was already shown (or is in the process of being shown),
        // so handle that scenario by not showing it again. If it's being shown, wait for the pending
        // show operation to complete and return the result.
        using (TimedLocker.Lock(SyncLock, false))
        {
            // A completed task still left in the map is discarded here and treated as no pending
            // show.
            task = TryGetPendingShow<TResult>(viewModel);
            // A new show starts only for a view model that is neither pending nor shown; the check
            // and the insert share one lock, so two callers cannot both start one.
            if (task == null && !viewModel.IsShown)
            {
                task = Task.Run(async () =>
                {
                    try
                    {
                        // Navigate<TResult> returns only after the dialog's completion source is
                        // set, so the entry lasts for the dialog's whole lifetime and later
                        // callers await the same result.
                        return await Navigate(viewModel);
                    }
                    finally
                    {
                        using (TimedLocker.Lock(SyncLock, false))
                            _pendingShows.Remove(viewModel);
                    }
                });
                _pendingShows[viewModel] = task;
            }
        }

        if (task != null)
            return await task;

        // Reached when the view model was shown some other way: wait for its close signal if it
        // has one, then read the stored Result.
        if (viewModel.CloseCompletionSource is { } tcs)
            await tcs.Task;
        return viewModel.Result;
    }

    private Task<TResult>? TryGetPendingShow<TResult>(IViewModel viewModel)
    {
        if (!_pendingShows.TryGetValue(viewModel, out var existingShow))
            return null;

        if (existingShow.IsCompleted)
        {
            _pendingShows.Remove(viewModel);
            return null;
        }

        // A pending task with a different result type yields null, as if nothing were pending.
        return existingShow as Task<TResult>;
    }

    public async Task Show(IWindowViewModel viewModel)
    {
        // Dialog windows take the result-tracking path; the cast requires them to implement
        // IDialogViewModel<DialogResult> and throws otherwise.
        if (viewModel is IDialogViewModel dialogViewModel)
        {
            await Show((IDialogViewModel<DialogResult>)dialogViewModel);
            return;
        }

        // Non-dialog windows are not tracked in _pendingShows, so each call navigates again.
        await Task.Run(async () =>
        {
            await Navigate(viewModel);
        });
    }

    public virtual async Task Show(IDockableViewModel viewModel, DockPosition dockPosition = DockPosition.Document)
    {
        await Task.Run(async () =>
        {
            await Navigate(viewModel);
        });
    }

    public virtual Task OpenInBrowser(string url, IExecutionStatus status)
    {
        // UseShellExecute makes the operating system open the URL with its default handler instead
        // of treating it as an executable path.
        return TaskHelper.InvokeAndReturnAsTask(() =>
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
    }

    #endregion

    #region Navigation Helpers

    protected virtual async Task Navigate(IViewModel viewModel)
    {
        // Initialization starts before presenting and is awaited afterwards, so it overlaps with
        // the presenter's work; an initialization failure surfaces only after the view has been
        // shown.
        var initializing = viewModel.Initialize();
        await Presenter.Show(viewModel);
        await initializing.ConfigureAwait(false);
    }

    protected virtual async Task<TResult> Navigate<TResult>(IDialogViewModel<TResult> viewModel)
    {
        var tcs = new TaskCompletionSource<object>();
        viewModel.CloseCompletionSource = tcs;
        // The completion source is stored on the view model and also in _dialogResults, so Close
        // can still find it after clearing CloseCompletionSource.
        _dialogResults.AddOrUpdate(viewModel, tcs);

        try
        {
            await Navigate((IViewModel)viewModel);
        }
        catch
        {
            // Cleanup removes only this call's completion source, leaving one installed by a newer
            // show untouched.
            if (viewModel.CloseCompletionSource == tcs)
                viewModel.CloseCompletionSource = null;
            if (_dialogResults.TryGetValue(viewModel, out var current) && current == tcs)
                _dialogResults.Remove(viewModel);
            throw;
        }

        // A faulted completion source, as Close sets when the presenter fails, makes this return
        // default instead of throwing.
        try { return (TResult)await tcs.Task; }
        catch (Exception) { return default!; }
    }

    /// <summary>
    /// Returns false instead of throwing when the presenter cannot close the view.
    /// </summary>
    public async Task<bool> Close<TResult>(IDialogViewModel<TResult> viewModel, TResult result)
    {
        _dialogResults.TryGetValue(viewModel, out var tcs);

        // Null out the CloseCompletionSource before calling Presenter.Close to prevent its
        // OnClosed handler from completing the TCS prematurely.
        viewModel.CloseCompletionSource = null;

        try
        {
            await Presenter.Close(viewModel);
            // The result is published only after the view has closed, so the awaiting Navigate
            // resumes with the view already gone.
            tcs?.TrySetResult(result!);
            _dialogResults.Remove(viewModel);
            return true;
        }
        catch (Exception ex)
        {
            // On failure the completion source is restored and faulted, so the pending show ends
            // with default rather than waiting forever.
            viewModel.CloseCompletionSource = tcs;
            if (tcs != null) tcs.TrySetException(ex);
            return false;
        }
    }

    /// <summary>
    /// Presenter exceptions propagate; this overload never returns false.
    /// </summary>
    public async Task<bool> Close(ICloseableViewModel viewModel)
    {
        await Presenter.Close(viewModel);
        return true;
    }

    public virtual IMessageBoxViewModel CreateMessageDialog(IMessageBoxConfig? config = null)
    {
        var viewModel = _messageDialogFactory();
        // A null config leaves the factory's defaults in place.
        if (config is not null) viewModel.Configure(config);
        return viewModel;
    }

    public virtual async Task ShowErrorDialog(
        string message,
        string? title = null,
        string? details = null,
        Exception? exception = null)
    {
        // A null message is replaced, so the dialog always has text.
        message ??= "Unknown error.";
        IErrorViewModel? lastError = null;
        var added = false;

        try
        {
            // First tries the most recently focused error view model that is still shown; the
            // error counts as handled only when AddError reports true.
            if (TryGetLastFocused(out lastError) &&
                await lastError.AddError(message, details, exception))
            {
                return;
            }

            // Give the error a chance to be shown and added to the 
            // error view model before we show a new one
            await Task.Delay(250);

            // Second attempt after the delay, in case a dialog opened by a concurrent call has
            // appeared in the meantime.
            if (TryGetLastFocused(out lastError) &&
                await lastError.AddError(message, details, exception))
            {
                return;
            }

            using (TimedLocker.Lock(SyncLock, false))
            {
                // Callers reaching this point share one instance: the first creates it and later
                // ones reuse it until it is cleared.
                _lastError ??= _errorDialogFactory();
                lastError = _lastError;
            }

            // Marks that this call used the shared dialog and must take part in clearing it
            // afterwards.
            added = true;

            if (title is not null)
                lastError.DisplayName = title;

            // If no error dialog is being shown, show a new one
            await lastError.AddError(message, details, exception);
            // The cast requires the error view model to implement IDialogViewModel<DialogResult>.
            await ((IDialogViewModel<DialogResult>)lastError).ShowDialog();
        }
        catch (Exception ex)
        {
            // If showing fails, the message still reaches the user as an application notification,
            // and the exception is logged.
            OblaRoContext.AppMessenger.Notify($"Error: {message}", 5000);
            Log.Handle(ex, LogAspect.Exception | LogAspect.View);
        }
        finally
        {
            if (added)
            {
                using (TimedLocker.Lock(SyncLock, false))
                {
                    // Clears the shared instance only if no other call has replaced it, so a newer
                    // dialog is not dropped.
                    if (lastError == _lastError)
                        _lastError = null!;
                }
            }
        }
    }

    #endregion

    #region Color Dialog Overloads

    /// <summary>
    /// Returns null when the dialog ends with anything but Yes; otherwise returns the chosen color,
    /// which may itself be null.
    /// </summary>
    public async Task<Color?> ShowColorDialog(
        Color? color = default,
        IObservableList<Color> customColors = null!,
        string title = null!)
    {
        var diag = _editColorDialogFactory();
        diag.SelectedColor = color;

        // The caller's custom colors are copied in and written back only on Yes, so cancelling
        // leaves the caller's list untouched.
        if (customColors is not null)
            diag.Colors.SetItems(customColors.ReadOnly);

        if (!string.IsNullOrWhiteSpace(title))
            diag.DisplayName = title;

        var dialogResult = await diag.ShowDialog();
        if (dialogResult != DialogResult.Yes)
            return null;

        if (customColors is not null)
            customColors.SetItems(diag.Colors.ReadOnly);

        return diag.SelectedColor;
    }

    #endregion

    #region Focus/Input Helpers

    public bool TryGetLastFocused<TViewModel>(
        [NotNullWhen(true)] out TViewModel? viewModel,
        Func<TViewModel, bool>? predicate)
        where TViewModel : class, IViewModel
    {
        // Scans the whole history and keeps the last match, which is the most recently focused
        // view model of that type that is still shown; hidden entries are skipped, not removed.
        viewModel = FocusHistory.ReadOnly.OfType<TViewModel>().LastOrDefault(a => a.IsShown
            && (predicate?.Invoke(a) ?? true));

        return viewModel != null;
    }

    public bool TryGetLastFocused<TViewModel>(
        [NotNullWhen(true)] out TViewModel? viewModel)
        where TViewModel : class, IViewModel
    {
        return TryGetLastFocused(out viewModel, null);
    }

    public async Task SetFocus(IViewModel viewModel, bool hasFocus)
    {
        Guard.IsNotNull(viewModel);

        // A focus gain stops early when OnFocusRequested rejects it, or when the view model
        // already has hotkey focus while the application is focused; focus losses always continue.
        if (hasFocus && (!OnFocusRequested(viewModel) ||
            IsApplicationFocused &&
            HotkeyFocusedViewModel == viewModel))
        {
            return;
        }

        // Application focus is rechecked on every call that gets this far, which may trigger
        // OnApplicationFocused.
        IsApplicationFocused = await CheckApplicationFocused();
        
        // Focus on the main window is passed on to the last focused dockable view model, if one is
        // shown.
        if (viewModel is IMainViewModel && hasFocus &&
            TryGetLastFocused(out IDockableViewModel? dockableViewModel))
        {
            viewModel = dockableViewModel;
        }

        // Update focus flag on IViewModel instances
        var isInputFocused = viewModel.IsInputFocusable && hasFocus;

        // Set hotkey focus scope/IViewModel state
        if (isInputFocused)
        {
            // Hotkey focus and the message are set before OnFocusChanging runs, so a rejection
            // there does not undo them.
            HotkeyFocusedViewModel = viewModel;
            await OblaRoContext.AppMessenger.SendAsync(new FocusChangedMessage());
        }

        // When OnFocusChanging returns false, the history, input flags and command state stay as
        // they were.
        if (await OnFocusChanging(viewModel, hasFocus))
        {
            using (TimedLocker.Lock(FocusHistory.SyncRoot, true))
            {
                // Maintain the viewmodel focus history
                FocusHistory.RemoveAll(viewModel);

                if (hasFocus)
                {
                    // Removing before adding keeps one entry per view model: history [A, B] with A
                    // focused again becomes [B, A].
                    FocusHistory.Add(viewModel);

                    // Prefer focused tab for a media bar
                    if (viewModel is IMediaBarViewModel controller)
                    {
                        // Example: history [A, Bar] with Bar focused and active tab T becomes [A,
                        // Bar, T], so the tab counts as the most recent.
                        var tab = controller.ActiveContent;
                        FocusHistory.RemoveAll(tab);
                        FocusHistory.Add(tab);
                    }
                }

                // Only view models in the history get HasInputFocus updated, and the new target is
                // the only one set to true.
                if (isInputFocused)
                {
                    foreach (var otherViewModel in FocusHistory)
                        otherViewModel.HasInputFocus = otherViewModel == viewModel;
                }
            }

            await OnFocusChanged(viewModel, hasFocus);
            await CommandManager.InvalidateAll();
        }

        // Raised on every call past the early return, even when OnFocusChanging rejected the
        // change.
        OnPropertyChanged(nameof(IsPresentationFocused));
    }

    #endregion

    #region Misc

    /// <summary>
    /// The default hooks accept every focus request and change; subclasses override them to reject
    /// or react.
    /// </summary>
    protected virtual bool OnFocusRequested(IViewModel viewModel)
    {
        return true;
    }

    protected virtual Task<bool> OnFocusChanging(IViewModel viewModel, bool hasFocus)
    {
        return Task.FromResult(true);
    }

    protected virtual Task OnFocusChanged(IViewModel viewModel, bool hasFocus)
    {
        return Task.CompletedTask;
    }

    protected virtual void OnApplicationFocused() { }

    #endregion
}
