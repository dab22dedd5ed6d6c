/*
 * Tracks the life cycle of a platform view bound to a view model, from attach through appear,
 * hide, detach and destroy, and gives derived view models lazy undo and drag-and-drop support. The
 * public ViewXXX entry points call TransitionToState. That method fills in any skipped
 * intermediate steps by calling the other entry points, and the private State setter rejects any
 * move not in its table. Each entry point then calls a protected virtual OnXXX hook for
 * subclasses. The undo service and drop listener are built through the IViewModelContext on first
 * use, and state changes and most setters raise property-change notifications through
 * ObservableObject.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// Derived types join the life cycle by overriding the OnXXX hooks; the state field and its
/// transitions are private and cannot be set from outside this class.
/// </summary>
public abstract class ViewModelBase : ObservableObject, IViewModel
{
    /// <summary>
    /// Every named state except Detached includes AttachedFlag, so IsViewAttached is a single
    /// HasFlag test; the higher bits mark the visibility phase.
    /// </summary>
    [Flags]
    private enum ViewModelState
    {
        AttachedFlag = 1 << 0,
        DestroyedFlag = 1 << 1,
        ShowingFlag = 1 << 4,
        ShownFlag = 1 << 5,
        HidingFlag = 1 << 6,
        HiddenFlag = 1 << 7,
        Detached = 0,
        Attached = AttachedFlag,
        Showing = AttachedFlag | ShowingFlag,
        Shown = AttachedFlag | ShownFlag,
        Hiding = AttachedFlag | HidingFlag,
        Hidden = AttachedFlag | HiddenFlag,
        Destroyed = AttachedFlag | DestroyedFlag // still "attached" so UI behaviors can fast-fail on IsViewXXX
    }

    /// <summary>
    /// ViewAppeared and ViewDisappearing both read DragDropListener through BindDropListener and
    /// UnbindDropListener, so the listener is created once the view appears, even when drops are
    /// never allowed.
    /// </summary>
    private readonly Lazy<IDragDropListener> _dropListener;

    /// <summary>
    /// Created on the first read of UndoService; CanUndo, CanRedo and the captions check
    /// IsValueCreated so that reading them does not create it.
    /// </summary>
    private readonly Lazy<IUndoService> _undoService;

    private IContextualMenuViewModel? _contextualMenuModel;

    private string? _displayName;

    private bool _isVisible;

    private bool _isEnabled;

    private bool _isDropAllowed;

    /// <summary>
    /// _isInitializing and _isInitialized are changed only under SyncLock in Initialize; the lock
    /// is skipped only by its first fast-path read.
    /// </summary>
    private bool _isInitializing;

    private bool _isInitialized;

    private bool _hasInputFocus;

    private object? _platformView;

    /// <summary>
    /// Only the State setter writes this field, and only after validating the move.
    /// </summary>
    private ViewModelState _state;

    public event EventHandler? VisibleChanged;

    public event EventHandler? EnabledChanged;

    public event EventHandler? Activated;

    protected ViewModelBase(IViewModelContext viewModelContext)
    {
        ViewModelContext = viewModelContext;
        _dropListener = new Lazy<IDragDropListener>(ViewModelContext.CreateDropListener);
        _undoService = new Lazy<IUndoService>(CreateUndoService);
        // Every "ViewModel" in the type name is removed, e.g. SettingsViewModel gives the default
        // DisplayName Settings.
        _displayName = GetType().Name.Replace("ViewModel", "");
        // Both go through their setters, so EnabledChanged and VisibleChanged fire here once,
        // before any outside code can have subscribed.
        IsEnabled = true;
        IsVisible = true;
    }

    /// <summary>
    /// Returns a completed task without creating the undo service when CanUndo is false; the base
    /// CanUndo stays false until the service exists.
    /// </summary>
    public virtual Task Undo()
    {
        return CanUndo ? UndoService.Undo() : Task.CompletedTask;
    }

    public virtual Task Redo()
    {
        return CanRedo ? UndoService.Redo() : Task.CompletedTask;
    }

    public void SetViewSynchronizationEnabled<T>(IReadOnlyObservableList<T> collection, bool isEnabled = true)
    {
        NavigationService.SetViewSynchronizationEnabled(collection, isEnabled);
    }

    public Task<bool> CommitPendingViewChanges()
    {
        return NavigationService.UpdateBindings(this, BindingUpdateDirection.Both);
    }

    /// <summary>
    /// The override hook runs before Activated is raised, so subscribers see anything the hook
    /// sets.
    /// </summary>
    public void ViewActivated()
    {
        OnViewActivated();
        Notifier.RaiseEvent(Activated);
    }

    /// <summary>
    /// If another view is already attached, it is detached through ViewDetached first; passing the
    /// same view again trips the guard at warning level and then detaches and reattaches it. After
    /// the lock is released, the contextual menu model is created and its Initialize is started
    /// without awaiting, with faults logged. OnViewAttaching and OnViewAttached then run back to
    /// back.
    /// </summary>
    public void ViewAttached(object view)
    {
        using (TimedLocker.Lock(SyncLock, true))
        {
            if (IsViewAttached)
            {
                var existingView = PlatformView;

                Guard.ReferencesAreNotEqual(view, existingView, nameof(view), "attached", null, LogLevel.Warning);

                ViewDetached(existingView!);
            }

            // The State setter accepts AttachedFlag only from Detached.
            TransitionToState(ViewModelState.AttachedFlag);
            PlatformView = view;
        }

        ContextualMenuModel = CreateContextualMenuModel();
        ContextualMenuModel?.Initialize().HandleFaulted(LogAspect.Exception);

        OnViewAttaching();
        OnViewAttached();
    }

    protected virtual IContextualMenuViewModel? CreateContextualMenuModel()
    {
        return ViewModelContext.CreateContextualMenuModel(this);
    }

    public void ViewDetached(object view)
    {
        bool wasShownAtTimeOfDetach;

        using (TimedLocker.Lock(SyncLock, true))
        {
            // If we are currently showing the view (or in the middle of hiding) then finalize the hide
            wasShownAtTimeOfDetach = IsShown;
            // From Shown, TransitionToState(Hidden) runs only the disappearing half.
            // OnViewDisappeared is called below; only the current view hides the model.
            if (IsShown && PlatformView == view)
            {
                // Detach "Shown" state (IsViewAttached flag must remain set)
                TransitionToState(ViewModelState.Hidden);
                wasShownAtTimeOfDetach = true;
            }

            // A view other than the current one leaves the model as it is, with no detach hooks.
            // This case is checked against IItemViewModel at warning level.
            if (PlatformView != view)
            {
                Guard.IsOfType<IItemViewModel>(this, GetType().Name, null, LogLevel.Warning);
                return;
            }

            PlatformView = null;

            if (wasShownAtTimeOfDetach)
            {
                OnViewDisappeared();
            }

            // Accepted from Hidden or Attached, so a model that was never shown goes straight from
            // Attached to Detached.
            TransitionToState(ViewModelState.Detached);
        }

        OnViewDetaching();
        OnViewDetached();
    }

    /// <summary>
    /// Showing is accepted from Attached or Hidden; TransitionToState adds no intermediate steps
    /// for it.
    /// </summary>
    public void ViewAppearing()
    {
        TransitionToState(ViewModelState.Showing);
        OnViewAppearing();
    }

    /// <summary>
    /// From Attached or Hidden, TransitionToState calls ViewAppearing first, so OnViewAppearing
    /// still runs before OnViewAppeared when only the appeared event arrives. The drop handlers are
    /// bound after the state is Shown.
    /// </summary>
    public void ViewAppeared()
    {
        TransitionToState(ViewModelState.Shown);
        BindDropListener();
        OnViewAppeared();
    }

    /// <summary>
    /// The drop handlers are removed before OnViewDisappearing runs.
    /// </summary>
    public void ViewDisappearing()
    {
        TransitionToState(ViewModelState.Hiding);
        UnbindDropListener();
        OnViewDisappearing();
    }

    public void ViewDisappeared()
    {
        TransitionToState(ViewModelState.Hidden);
        OnViewDisappeared();
    }

    /// <summary>
    /// Accepted from Attached or Hidden; from Shown, both disappearing steps run first. Afterwards
    /// IsViewAttached stays true and IsViewReady turns false.
    /// </summary>
    public void ViewDestroy(bool viewFinishing = true)
    {
        TransitionToState(ViewModelState.Destroyed);
    }

    /// <summary>
    /// Runs OnInitialize at most once per instance. A caller that arrives while another
    /// initialization is running returns at once without waiting for it. An exception from
    /// OnInitialize is logged, and the model is still marked initialized, so it is not retried.
    /// </summary>
    public async Task Initialize()
    {
        // Unlocked fast path; the same check is repeated under the lock below.
        if (_isInitialized)
        {
            return;
        }

        using (TimedLocker.Lock(SyncLock, true))
        {
            if (_isInitialized || _isInitializing)
            {
                return;
            }

            _isInitializing = true;
        }

        try
        {
            // Awaited outside the lock, so SyncLock is not held across the await.
            await OnInitialize();
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.ViewModel);
        }

        using (TimedLocker.Lock(SyncLock, true))
        {
            _isInitialized = true;
            _isInitializing = false;
        }
    }

    protected virtual Task OnInitialize()
    {
        return Task.CompletedTask;
    }

    protected virtual void OnViewActivated()
    {
    }

    protected virtual void OnViewAttaching()
    {
    }

    protected virtual void OnViewAttached()
    {
    }

    protected virtual void OnViewDetaching()
    {
    }

    protected virtual void OnViewDetached()
    {
    }

    protected virtual void OnViewAppearing()
    {
    }

    protected virtual void OnViewAppeared()
    {
    }

    protected virtual void OnViewDisappearing()
    {
    }

    protected virtual void OnViewDisappeared()
    {
    }

    protected virtual void OnDragOver(DragDropEventArgs e)
    {
    }

    protected virtual void OnDropped(DragDropEventArgs e)
    {
    }

    private void BindDropListener()
    {
        // Unbinding first keeps each handler subscribed at most once across repeated calls.
        UnbindDropListener();

        if (!IsDropAllowed)
        {
            return;
        }

        DragDropListener.DragOver += HandleDropListenerDragOver;
        DragDropListener.Dropped += HandleDropListenerDropped;
    }

    private void UnbindDropListener()
    {
        DragDropListener.DragOver -= HandleDropListenerDragOver;
        DragDropListener.Dropped -= HandleDropListenerDropped;
    }

    private IUndoService CreateUndoService()
    {
        var undoService = ViewModelContext.CreateUndoService();
        // Subscribed as the service is created, so each Changed re-raises the four undo-related
        // properties.
        undoService.Changed += UndoService_Changed;
        return undoService;
    }

    private void HandleDropListenerDropped(object? sender, DragDropEventArgs e)
    {
        try
        {
            // Checked again here because the flag can change while the handlers are bound;
            // exceptions from the hook are logged and not passed back to the listener.
            if (IsDropAllowed)
            {
                OnDropped(e);
            }
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.DragDrop);
        }
    }

    private void HandleDropListenerDragOver(object? sender, DragDropEventArgs e)
    {
        try
        {
            // Same check and logging as the drop handler, here for drag-over.
            if (IsDropAllowed)
            {
                OnDragOver(e);
            }
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.DragDrop);
        }
    }

    private void UndoService_Changed(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(UndoCaption));
        OnPropertyChanged(nameof(RedoCaption));
    }

    /// <summary>
    /// Moves to the target state and fills in skipped steps by calling the public entry points,
    /// which enter this method and take SyncLock again on the same thread. Example: from Shown to
    /// Detached it calls ViewDisappearing (Shown to Hiding) and ViewDisappeared (Hiding to Hidden),
    /// then sets Detached, which the setter accepts from Hidden. Asking for the current state goes
    /// to Guard.ThrowUnexpected.
    /// </summary>
    private void TransitionToState(ViewModelState to)
    {
        if (to == State)
        {
            Guard.ThrowUnexpected(nameof(TransitionToState));
        }

        using (TimedLocker.Lock(SyncLock, true))
        {
            // HasShownSinceAttached is cleared on every attach and set on reaching Shown, so it
            // stays true across later hides until the next attach.
            switch (to)
            {
                case ViewModelState.AttachedFlag:
                    HasShownSinceAttached = false;
                    break;

                case ViewModelState.Shown:
                    HasShownSinceAttached = true;
                    break;
            }

            var from = State;
            switch (to)
            {
                case ViewModelState.Detached:
                    if (from.EqualsAny(ViewModelState.Shown))
                    {
                        ViewDisappearing();
                        ViewDisappeared();
                    }

                    break;

                case ViewModelState.Shown:
                    // From Attached or Hidden, ViewAppearing moves to Showing first, the only
                    // state from which the setter accepts Shown.
                    if (from.EqualsAny(ViewModelState.AttachedFlag, ViewModelState.Hidden))
                    {
                        ViewAppearing();
                    }

                    break;

                case ViewModelState.Hidden:
                    // Only the disappearing step runs here, and it moves Shown to Hiding so that
                    // the setter then accepts Hidden.
                    if (from.EqualsAny(ViewModelState.Shown))
                    {
                        ViewDisappearing();
                    }

                    break;

                case ViewModelState.Destroyed:
                    if (from.EqualsAny(ViewModelState.Shown))
                    {
                        ViewDisappearing();
                        ViewDisappeared();
                    }

                    break;
            }

            State = to;
        }
    }

    private ViewModelState State
    {
        get => _state;
        set
        {
            using (TimedLocker.Lock(SyncLock, true))
            {
                var from = State;
                var to = value;
                // For each target, the switch lists the only states it may be entered from; any
                // other value, such as a lone flag bit, is rejected.
                var isValidTransition = to switch
                {
                    ViewModelState.AttachedFlag => from.EqualsAny(ViewModelState.Detached),
                    ViewModelState.Detached => from.EqualsAny(ViewModelState.Hidden, ViewModelState.AttachedFlag),
                    ViewModelState.Showing => from.EqualsAny(ViewModelState.AttachedFlag, ViewModelState.Hidden),
                    ViewModelState.Shown => from.EqualsAny(ViewModelState.Showing),
                    ViewModelState.Hiding => from.EqualsAny(ViewModelState.Shown),
                    ViewModelState.Hidden => from.EqualsAny(ViewModelState.Hiding),
                    ViewModelState.Destroyed => from.EqualsAny(ViewModelState.AttachedFlag, ViewModelState.Hidden),
                    _ => false
                };

                if (!isValidTransition)
                {
                    Guard.Throw(new InvalidOperationException($"Invalid view model state transition: {from} > {to}"));
                    // If Guard.Throw returns instead of throwing, this return leaves _state
                    // unchanged.
                    return;
                }

                _state = to;
                // IsShown and IsViewReady derive from _state, so both are re-raised with each
                // change.
                OnPropertyChanged(nameof(IsShown));
                OnPropertyChanged(nameof(IsViewReady));
                OnPropertyChanged(nameof(State));
            }
        }
    }

    /// <summary>
    /// Cleared on attach and set on Shown by TransitionToState; derived types can read it to tell a
    /// first appearance from a later one.
    /// </summary>
    protected bool HasShownSinceAttached { get; private set; }

    public bool IsShown => State == ViewModelState.Shown;

    /// <remarks> Is the view attached AND not destroyed </remarks>
    public virtual bool IsViewReady => IsViewAttached && State != ViewModelState.Destroyed;

    /// <summary>
    /// True for every state except Detached, including Destroyed.
    /// </summary>
    public bool IsViewAttached => State.HasFlag(ViewModelState.AttachedFlag);

    public IViewModelContext ViewModelContext { get; }

    public IOblaRoContext OblaRoContext => ViewModelContext.OblaRoContext;

    public IDragDropListener DragDropListener => _dropListener.Value;

    public virtual IUndoService UndoService => _undoService.Value;

    public ICommands Commands => ViewModelContext.CommandManager.Commands;

    public IContextualMenuViewModel? ContextualMenuModel
    {
        get => _contextualMenuModel;
        private set => Notifier.SetProperty(ref _contextualMenuModel, value);
    }

    public bool IsDropAllowed
    {
        get => _isDropAllowed;
        set
        {
            // Returns early when the value is unchanged.
            if (!Notifier.SetProperty(ref _isDropAllowed, value, true))
            {
                return;
            }

            // The handlers are rebound on any change, whether or not the view is shown;
            // ViewAppeared and ViewDisappearing adjust them again later. The property notification
            // is raised only after the rebinding.
            UnbindDropListener();
            if (value)
            {
                BindDropListener();
            }

            OnPropertyChanged();
        }
    }

    public virtual string? DisplayName
    {
        get => _displayName;
        set => Notifier.SetProperty(ref _displayName, value);
    }

    public bool HasInputFocus
    {
        get => _hasInputFocus;
        set => Notifier.SetProperty(ref _hasInputFocus, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (!Notifier.SetProperty(ref _isVisible, value, true))
            {
                return;
            }

            // VisibleChanged is raised before the property-change notification.
            Notifier.RaiseEvent(VisibleChanged);
            OnPropertyChanged();
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (!Notifier.SetProperty(ref _isEnabled, value, true))
            {
                return;
            }

            // Same order as IsVisible: EnabledChanged comes before the property notification.
            Notifier.RaiseEvent(EnabledChanged);
            OnPropertyChanged();
        }
    }

    public object? PlatformView
    {
        get => _platformView;
        private set
        {
            if (!Notifier.SetProperty(ref _platformView, value, true))
            {
                return;
            }

            // IsViewAttached is derived from State, not from this field, but is notified here as
            // well.
            OnPropertyChanged(nameof(IsViewAttached));
            OnPropertyChanged(nameof(PlatformView));
        }
    }

    public virtual bool IsInputFocusable => false;

    public bool IsAppShuttingDown => ViewModelContext.IsAppShuttingDown;

    /// <summary>
    /// Stays false without creating the undo service until something else has created it.
    /// </summary>
    public virtual bool CanUndo => _undoService.IsValueCreated && UndoService.CanUndo;

    public virtual bool CanRedo => _undoService.IsValueCreated && UndoService.CanRedo;

    /// <summary>
    /// Falls back to the fixed caption "Undo" until the service exists; RedoCaption does the same
    /// with "Redo".
    /// </summary>
    public virtual string UndoCaption => !_undoService.IsValueCreated ? "Undo" : UndoService.UndoCaption;

    public virtual string RedoCaption => !_undoService.IsValueCreated ? "Redo" : UndoService.RedoCaption;

    public IAppSettings AppSettings => ViewModelContext.AppSettings;

    public INavigationService NavigationService => ViewModelContext.NavigationService;

    public virtual IToolbarSettings ToolbarScaleSettings => AppSettings.Presentation.ViewerToolbarSettings;
}
