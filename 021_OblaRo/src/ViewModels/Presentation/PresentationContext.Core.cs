using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using OblaRo.Collections;
using OblaRo.Commands.Presentation;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// The one context every presentation view model shares: the viewer and the presentation output
/// with their contents and hosts, the displays the output is shown on, the presentation mode,
/// history and target notebook, and the playlist runs driving the hosts.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IPresentationContext))]
public partial class PresentationContext
{
    /// <summary>How long a burst of script edits must settle before a running playlist is recomposed.</summary>
    private static readonly TimeSpan ScriptChangeDebounce = TimeSpan.FromMilliseconds(250);

    private readonly Lazy<IViewerViewModel> _viewer;
    private readonly Lazy<IDesignationDashboardViewModel> _dashboard;
    private readonly Func<IFloatingPresentationDisplayViewModel> _floatingDisplayFactory;
    private readonly Func<IDisplay, IPresentationDisplayViewModel> _liveDisplayFactory;
    private readonly ISystemInfo _system;
    private readonly IPublishLockGate _publishLock;
    private readonly ObservableList<IPresentationDisplayViewModelBase> _displays = new();
    private readonly HashSet<IPresentationDisplayViewModelBase> _shownDisplays = new();
    private readonly PendingWorkGate _annotationSaves = new();
    private readonly PresentedMediaRecorder _presentedMedia = new();
    private readonly ShownDesignationWatcher _viewerShown;
    private readonly ShownDesignationWatcher _presentationShown;

    /// <summary>The latest frame captured from each host for a fade from what was on screen.</summary>
    private readonly ConditionalWeakTable<IPresentationHost, string> _attachSnapshotPaths = new();

    /// <summary>When each host last took a single shown record.</summary>
    private readonly ConditionalWeakTable<IPresentationHost, StrongBox<DateTime>> _lastShown = new();

    private PlaylistRun? _viewerRun;
    private PlaylistRun? _presentationRun;
    private PresentationMode _mode;
    private ClockSnapshot? _completionClocks;
    private ImmutableDictionary<SemanticKey, Id<Visual>> _clearedAtCompletion = ImmutableDictionary<SemanticKey, Id<Visual>>.Empty;
    private Composition? _viewerBoundComposition;
    private Composition? _presentationBoundComposition;
    private Composition? _depoCheckedComposition;
    private OnAirPolicies.DesignationContent _presentedDesignationContent;
    private TaskCompletionSource<Notebook>? _addTargetNotebookPromise;
    private bool _isStatusVisible;
    private bool _isToolbarVisible;
    private int _historyIndex = -1;
    private string _publishCaption = string.Empty;
    private IReadOnlyArray<NotebookMenuItemViewModel> _notebooks = ReadOnlyArray<NotebookMenuItemViewModel>.Empty;

    public PresentationContext(
        Lazy<IViewerViewModel> viewer,
        Lazy<IDesignationDashboardViewModel> dashboard,
        Func<IFloatingPresentationDisplayViewModel> floatingDisplayFactory,
        Func<IDisplay, IPresentationDisplayViewModel> liveDisplayFactory,
        ISystemInfo system,
        IWorkList workList,
        Func<IPublishLockDialogViewModel> publishLockModelFactory,
        Func<ITuningViewModel> tuningModelFactory,
        Func<ITimelineViewModel> timelineModelFactory,
        Func<ICanvasList, ICanvasRenderer> canvasRendererFactory,
        Func<IPresentationHost> hostFactory,
        Func<IViewModel, IPresentationContextualMenuViewModel> contextualMenuModelFactory,
        Func<IDragDropListener> dropListenerFactory,
        Func<IUndoService> undoServiceFactory,
        IPresentationComposer composer,
        IClipboard clipboard,
        INavigationService navigationService,
        IMediaContext mediaContext,
        IPresentationDispatcher dispatcher,
        ICommandManager commandManager,
        IOblaRoContext oblaRoContext)
        : base(oblaRoContext.AppSettings.Presentation, workList, tuningModelFactory, timelineModelFactory, canvasRendererFactory, hostFactory,
               contextualMenuModelFactory, dropListenerFactory, undoServiceFactory, clipboard, navigationService, mediaContext, dispatcher,
               commandManager, oblaRoContext)
    {
        // The viewer's undo service gets the same limit as the context's own, once the viewer is built.
        _viewer = new Lazy<IViewerViewModel>(() => { var v = viewer.Value; v.ViewerUndoService.MaxItems = Settings.UndoLimit; return v; });
        _dashboard = dashboard;
        _floatingDisplayFactory = floatingDisplayFactory;
        _liveDisplayFactory = liveDisplayFactory;
        _system = system;
        _publishLock = new PublishLockGate(oblaRoContext, commandManager, publishLockModelFactory);
        Composer = composer;

        UndoService = CreateUndoService();
        UndoService.MaxItems = Settings.UndoLimit;
        Settings.UndoLimitChanged += (_, _) => OnUndoLimitChanged();

        ViewerContent = new CanvasList(this, oblaRoContext);
        PresentationContent = new CanvasList(this, oblaRoContext);
        ViewerContent.DescendantMediaRecordsChanged += HandleMediaRecordsChanged;
        PresentationContent.DescendantMediaRecordsChanged += HandleMediaRecordsChanged;

        ViewerHost = CreateHost();
        ViewerHost.Name = "Viewer";
        PresentationHost = CreateHost();
        PresentationHost.Name = "Presentation";
        PresentationHost.ShowsPresentationBackground = true;
        ViewerHost.StateChanged += HandleViewerHostStateChanged;
        PresentationHost.StateChanged += HandlePresentationHostStateChanged;
        PresentationHost.ClockTicked += HandlePresentationHostClockTicked;

        _viewerShown = CreateShownDesignationWatcher(ViewerHost);
        _presentationShown = CreateShownDesignationWatcher(PresentationHost);

        if (system.Displays is INotifyItems displays)
        {
            displays.ItemsChanged += HandleDisplaysChanged;
        }

        var messenger = oblaRoContext.AppMessenger;
        messenger.Register<FocusChangedMessage>(this, HandleFocusChanged);
        messenger.Register<CaseOpenedMessage>(this, HandleCaseOpened);
        messenger.Register<CaseClosedMessage>(this, HandleCaseClosed);
        messenger.Register<CaseCloseRequestedMessage>(this, HandleCaseCloseRequested);
        messenger.Register<RecordSelectionChangedMessage>(this, HandleRecordsSelectionChanged);
        messenger.Register<MediaBarSelectionChangedMessage>(this, HandleMediaBarSelectionChanged);
        // Preferences > Advanced's resolutions and render quality size the canvas and the hosts anew.
        Settings.PropertyChanged += (_, _) => TaskHelper.InvokeOnThreadPool(UpdateSize).HandleFaulted();
    }

    #region Properties

    /// <summary>
    /// The presentation preferences the context was built with; callers outside read them
    /// through <see cref="IPresentationContext.Settings"/>.
    /// </summary>
    protected new PresentationSettings Settings => (PresentationSettings)base.Settings;

    PresentationSettings IPresentationContext.Settings => Settings;

    public IPresentationComposer Composer { get; }

    public IUndoService UndoService { get; }

    public IViewerViewModel Viewer => _viewer.Value;

    public IDesignationDashboardViewModel Dashboard => _dashboard.Value;

    public ICanvasList ViewerContent { get; }

    public ICanvasList PresentationContent { get; }

    public IPresentationHost ViewerHost { get; }

    public IPresentationHost PresentationHost { get; }

    public IReadOnlyArray<IPresentationDisplayViewModelBase> Displays => _displays.ReadOnly;

    public event EventHandler<CollectionChangeEventArgs<IPresentationDisplayViewModelBase>> DisplaysChanged
    {
        add => _displays.ItemsChanged += value;
        remove => _displays.ItemsChanged -= value;
    }

    /// <summary>
    /// The records presented, oldest first; the presentation adds to it only while the history is
    /// not being browsed.
    /// </summary>
    public ObservableList<IMediaRecord> History { get; } = new();

    IReadOnlyObservableList<IMediaRecord> IPresentationContext.History => History;

    /// <summary>The entry of <see cref="History"/> being browsed, or -1 when none is.</summary>
    public int HistoryIndex
    {
        get => _historyIndex;
        set => Notifier.SetProperty(ref _historyIndex, value);
    }

    public PresentationMode Mode => _mode;

    public bool IsPresenting => _mode != PresentationMode.NotPresenting;

    public bool IsPresentingOnAir => _mode == PresentationMode.OnAir;

    public bool IsPresentingOffAir => _mode == PresentationMode.OffAir;

    public bool IsStatusVisible
    {
        get => _isStatusVisible;
        set => Notifier.SetProperty(ref _isStatusVisible, value);
    }

    public bool IsToolbarVisible
    {
        get => _isToolbarVisible;
        set => Notifier.SetProperty(ref _isToolbarVisible, value);
    }

    public string PublishCaption
    {
        get => _publishCaption;
        private set => Notifier.SetProperty(ref _publishCaption, value);
    }

    /// <summary>The notebooks offered as add-to targets for the open case.</summary>
    public IReadOnlyArray<NotebookMenuItemViewModel> Notebooks
    {
        get => _notebooks;
        private set => Notifier.SetProperty(ref _notebooks, value);
    }

    /// <summary>The notebook presented records are filed into, once found or made.</summary>
    public Notebook? TargetNotebook { get; private set; }

    public Task PendingAnnotationSave => _annotationSaves.Pending;

    #endregion

    public IDisposable BeginAnnotationSave() => _annotationSaves.Begin();

    public void IdentifyPresented(Composition composition, IMediaRecord record) => _presentedMedia.Identify(composition, record);

    public void ClearDrawingSelection()
    {
        foreach (var viewModel in ViewModels)
        {
            viewModel.SelectedContent.Clear();
        }
    }

    #region Presentation mode

    public Task StartPresenting(bool playListMode = false)
        => SetPresentationMode(playListMode ? PresentationMode.OnAir : PresentationMode.OffAir, false);

    public async Task StopPresenting()
    {
        if (IsPresenting)
        {
            await SetPresentationMode(PresentationMode.NotPresenting, false);
        }
    }

    public Task SetPresentationMode(PresentationMode mode) => SetPresentationMode(mode, false);

    /// <summary>
    /// Leaving the presentation: the viewer gets its own content back if it was on air, the
    /// playlists on the output end and the output windows close.
    /// </summary>
    private Task OnPresentationModeChangingToNotPresenting(bool wasOnAir)
    {
        if (wasOnAir)
        {
            TakeViewerOffAir();
        }

        StopPresentationPlaylist();

        if (_viewerRun?.Host == PresentationHost)
        {
            StopViewerPlaylist();
        }

        HideDisplays();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Presenting off air: the output windows show the presentation and the viewer is the
    /// operator's own again.
    /// </summary>
    private Task OnPresentationModeChangingToOffAir(bool wasOnAir, bool doNotAddUndoActions)
    {
        if (wasOnAir)
        {
            TakeViewerOffAir();
        }

        ShowDisplays();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Going on air: what the viewer shows is taken to the output, its playlist with it, and the
    /// viewer then shows the output itself, so what is shown in it is presented.
    /// </summary>
    private async Task OnPresentationModeChangingToOnAir(bool wasOffAir, bool doNotAddUndoActions)
    {
        ShowDisplays();

        if (Viewer.ContentHost == PresentationHost)
        {
            return;
        }

        if (!await TransferViewerPlaylistToPresentation())
        {
            var shown = ViewerHost.State.Composition;

            if (shown is not null && shown != Composition.Empty)
            {
                StopPresentationPlaylist();

                var host = PresentationHost;
                var previous = host.State.Composition;
                var step = LiveTransitions.WithOutgoingScene(shown, TransitionPolicies.Decide(Settings, TransitionOccasion.OnAirBoundary), previous, host.State.Clocks);

                step.Arm(host);
                host.Attach(step.Composition);

                if (!doNotAddUndoActions)
                {
                    UndoService.AddAction(() => host.Attach(previous), () => host.Attach(shown), new UserAction("Go On Air"));
                }
            }
        }

        Viewer.Content = PresentationContent;
        Viewer.ContentHost = PresentationHost;
    }

    private void TakeViewerOffAir()
    {
        Viewer.Content = ViewerContent;
        Viewer.ContentHost = ViewerHost;
    }

    /// <summary>Raised after every change of mode; platforms add their own handling.</summary>
    protected virtual Task OnPresentationModeChanged(PresentationMode newMode, PresentationMode oldMode) => Task.CompletedTask;

    /// <summary>The presentation background shows in the viewer as the settings ask for the mode.</summary>
    private void ApplyViewerBackgroundPolicy()
    {
        var shows = Settings.Background.ViewerMode.ShowsInViewer(Mode);
        ViewerHost.ShowsPresentationBackground = shows;

        var current = ViewerHost.State.Composition;
        if (current is not null && current != Composition.Empty)
        {
            var next = current.WithPresentationBackgroundVisibility(shows);
            if (!ReferenceEquals(next, current))
            {
                ViewerHost.Attach(next);
            }
        }
    }

    #endregion

    #region Displays

    public void AddFloatingDisplay()
    {
        var display = _floatingDisplayFactory();
        AddDisplay(display);

        // A floating display opens at once, presenting or not, and is one of the outputs from then on.
        display.IsSelected = true;
        ShowDisplay(display);
    }

    /// <summary>
    /// Remembers the live displays and which of them were selected, so the next start picks the
    /// same ones.
    /// </summary>
    public void SaveRecentDisplays()
    {
        Settings.RecentDisplays = _displays.ReadOnly
            .OfType<IPresentationDisplayViewModel>()
            .Where(d => d.TargetDisplay is not null)
            .Select(d => new PresentationDisplayInfo(d.TargetDisplay!, d.IsSelected))
            .ToReadOnly();
    }

    public async Task StopRenderLoops()
    {
        var hosts = new List<IPresentationHost> { ViewerHost, PresentationHost };

        foreach (var viewModel in ViewModels)
        {
            if (viewModel.ContentHost is { } host && !hosts.Contains(host))
            {
                hosts.Add(host);
            }
        }

        foreach (var host in hosts)
        {
            await host.StopRenderLoop();
        }
    }

    /// <summary>
    /// Brings the live display view models in line with the system's displays: a display that is
    /// gone retires its view model, a new one gets one. <paramref name="restoreSelection"/> selects
    /// the displays the recent ones match.
    /// </summary>
    private Task RefreshPresentationDisplays(bool restoreSelection)
    {
        var live = _system.Displays.ToList();

        foreach (var viewModel in _displays.ReadOnly.OfType<IPresentationDisplayViewModel>().ToList())
        {
            if (viewModel.TargetDisplay is null || !live.Contains(viewModel.TargetDisplay))
            {
                RemoveDisplay(viewModel);
                viewModel.Retire();
            }
        }

        foreach (var display in live)
        {
            if (!_displays.ReadOnly.OfType<IPresentationDisplayViewModel>().Any(d => d.TargetDisplay == display))
            {
                AddDisplay(_liveDisplayFactory(display));
            }
        }

        if (restoreSelection)
        {
            var tolerance = new Tolerance(ToleranceMode.PercentDifference, Settings.DisplayMatchThreshold);
            var recent = Settings.RecentDisplays.Where(r => r.IsSelected).ToList();

            foreach (var viewModel in _displays.ReadOnly.OfType<IPresentationDisplayViewModel>())
            {
                var info = new PresentationDisplayInfo(viewModel.TargetDisplay!);
                viewModel.IsSelected = recent.Any(r => r.IsEquivalent(info, tolerance));
            }
        }

        return EnsureDisplaySelection();
    }

    /// <summary>
    /// While presenting, an output is always selected: without one the first display that is not
    /// the primary (or, with a single display, the primary) is.
    /// </summary>
    private async Task EnsureDisplaySelection()
    {
        if (!IsPresenting)
        {
            return;
        }

        if (_displays.Count == 0)
        {
            await RefreshPresentationDisplays(true);
            return;
        }

        if (_displays.ReadOnly.Any(d => d.IsSelected))
        {
            return;
        }

        var live = _displays.ReadOnly.OfType<IPresentationDisplayViewModel>().ToList();
        var candidate = live.FirstOrDefault(d => d.TargetDisplay is { IsPrimary: false }) ?? live.FirstOrDefault();

        if (candidate is not null)
        {
            candidate.IsSelected = true;
        }
    }

    private void AddDisplay(IPresentationDisplayViewModelBase display)
    {
        display.SelectedChanged += HandleDisplaySelectedChanged;
        _displays.Add(display);
    }

    private void RemoveDisplay(IPresentationDisplayViewModelBase display)
    {
        display.SelectedChanged -= HandleDisplaySelectedChanged;
        _displays.Remove(display);
        _shownDisplays.Remove(display);
    }

    private void HandleDisplaySelectedChanged(object? sender, EventArgs e)
    {
        if (sender is not IPresentationDisplayViewModelBase display)
        {
            return;
        }

        if (display.IsSelected && IsPresenting)
        {
            ShowDisplays();
        }
        else if (!display.IsSelected && _shownDisplays.Remove(display))
        {
            display.TryClose().HandleFaulted(LogAspect.Display);
        }
    }

    /// <summary>Opens the window of every selected output that is not open yet.</summary>
    private void ShowDisplays()
    {
        foreach (var display in _displays.ReadOnly.Where(d => d.IsSelected).ToList())
        {
            ShowDisplay(display);
        }
    }

    private void ShowDisplay(IPresentationDisplayViewModelBase display)
    {
        if (_shownDisplays.Add(display))
        {
            display.SetPresentationMode(Mode);
            NavigationService.Show(display).HandleFaulted(LogAspect.Display);
        }
    }

    private void HideDisplays()
    {
        foreach (var display in _shownDisplays.ToList())
        {
            display.TryClose().HandleFaulted(LogAspect.Display);
        }

        _shownDisplays.Clear();
    }

    #endregion

    #region Content

    /// <summary>
    /// Ends every run and empties the viewer and the output, their contents and the history.
    /// </summary>
    public async Task ClearAll()
    {
        StopPresentationPlaylist();
        StopViewerPlaylist();
        ClearDrawingSelection();

        foreach (var host in new[] { ViewerHost, PresentationHost })
        {
            if (host.State.Composition is { } composition && composition != Composition.Empty)
            {
                await host.ReleaseStaleMedia(Composition.Empty);
                host.Attach(Composition.Empty);
            }
        }

        ViewerContent.Clear();
        PresentationContent.Clear();
        History.Clear();
        HistoryIndex = -1;
        UndoService.Clear();
    }

    public async Task<IReadOnlyArray<Notebook>> AddToTargetNotebook(IReadOnlyArray<IMediaRecord> records)
    {
        if (records.Count == 0 || !Case.TryHold(out var caseContext))
        {
            return ReadOnlyArray<Notebook>.Empty;
        }

        using (caseContext)
        {
            var target = await GetOrAddTargetNotebook(caseContext);
            if (target is null)
            {
                return ReadOnlyArray<Notebook>.Empty;
            }

            var repository = caseContext.Repository;
            var rebuilt = await TargetNotebookRecords.WithRemovedImpeachmentsRebuilt(records, repository,
                r => Log.Info($"'{r.Barcode}' was not added to the target notebook: its transcript is gone.", LogAspect.Presentation));
            var entries = await TargetNotebookRecords.WithDesignationsAsScenes(rebuilt, repository,
                d => Log.Info($"'{d.Barcode}' was not added to the target notebook: it is not in a single list.", LogAspect.Presentation));

            return entries.Count == 0
                ? ReadOnlyArray<Notebook>.Empty
                : await TargetNotebookRecords.AddEntries(target, entries, repository);
        }
    }

    public async Task<bool> CanPublish(IReadOnlyList<IMediaRecord> records)
    {
        if (!Case.TryHold(out var caseContext))
        {
            return false;
        }

        using (caseContext)
        {
            return await _publishLock.CanPublish(records, caseContext);
        }
    }

    public async Task<bool> CanPublish(IReadOnlyList<MediaRecordSet> media)
    {
        if (!Case.TryHold(out var caseContext))
        {
            return false;
        }

        using (caseContext)
        {
            return await _publishLock.CanPublish(media, caseContext);
        }
    }

    public async Task<bool> CanPublish(Composition content)
    {
        if (!Case.TryHold(out var caseContext))
        {
            return false;
        }

        using (caseContext)
        {
            return await _publishLock.CanPublish(content, caseContext);
        }
    }

    /// <summary>
    /// A record shown on a host fades in over the frame the host was showing, as the transition
    /// settings ask for the occasion.
    /// </summary>
    private async Task<LiveTransition> WithShowTransition(IPresentationHost host, Composition previous, Composition composition, TransitionOccasion occasion)
    {
        var now = DateTime.UtcNow;
        TimeSpan? sincePreviousShow = _lastShown.TryGetValue(host, out var last) && previous != Composition.Empty
            ? now - last.Value
            : null;

        _lastShown.AddOrUpdate(host, new StrongBox<DateTime>(now));

        return await composition.WithShowEntrance(
            TransitionPolicies.Decide(Settings, occasion),
            previous,
            () => host.State.Clocks,
            sincePreviousShow,
            () => CaptureOutgoingFrameAsync(host));
    }

    /// <summary>Shows a record chosen in a tree in the viewer.</summary>
    private async Task OnMediaRecordSelected(IMediaRecord record)
    {
        var change = await PresentationCommandHelper.ShowMedia(record, Viewer, showInMediaBar: false);
        Viewer.AddUndoAction(change, new UserAction(UserActionType.MediaShown, record.Barcode));
    }

    /// <summary>Shows a record chosen in the media bar on the viewer's host.</summary>
    private Task OnMediaRecordSelected_Obsidian(IMediaRecord record) =>
        PresentationCommandHelper.ShowMediaScene(record, Viewer, showInMediaBar: false);

    /// <summary>Loads ahead the media beside what was just shown, when the settings ask for it.</summary>
    private async Task PrefetchAdjacentSiblings(IReadOnlyArray<IMediaRecord> records)
    {
        if (!Settings.AutoPrefetchMedia)
        {
            return;
        }

        foreach (var record in records)
        {
            await MediaProvider.PrefetchMediaDrawings(record, PrefetchMode.NextPreviousSiblings, this);
        }
    }

    #endregion

    protected override void OnViewModelRegistered(ICanvasViewModel viewModel)
    {
        viewModel.SelectedContent.ItemsChanging += HandleSelectedContentChanging;
        base.OnViewModelRegistered(viewModel);
    }

    protected override void OnViewModelUnregistered(ICanvasViewModel viewModel)
    {
        viewModel.SelectedContent.ItemsChanging -= HandleSelectedContentChanging;
        base.OnViewModelUnregistered(viewModel);
    }

    /// <summary>
    /// Each host renders as many lines as the largest pane shown on it needs, at the render quality and within the
    /// vertical resolutions: a pane whose view reports its size (the viewer) by that size, an output whose view does
    /// not by its display's bounds. A host with no such pane renders the engine's default within the limits.
    /// </summary>
    protected override void UpdateHostResolutions(IReadOnlyArray<ICanvasViewModel> items)
    {
        int min = Settings.MinVerticalResolution, max = Settings.MaxVerticalResolution;
        foreach (var host in new[] { ViewerHost, PresentationHost })
        {
            var lines = items.Where(i => i.ContentHost == host).Select(i => (i.AvailableResolution.IsEmpty, (i as IPresentationViewModel)?.ShownOn) switch
            {
                (false, var display) => HostOutputHeight.ForViewer(i.AvailableResolution * (display?.DpiScale ?? new Spatial.Vector(1f)), host.Aspect,
                    Settings.RenderQuality, Settings.ResolutionChangeThreshold, min, max),
                (true, { } display) when i is IPresentationDisplayViewModelBase =>
                    HostOutputHeight.ForDisplay(display.PixelBounds.Size.ToSize(), host.Aspect, Settings.RenderQuality, min, max),
                _ => 0,
            }).DefaultIfEmpty().Max();
            host.OutputHeight = lines > 0 ? lines : HostOutputHeight.Clamp(HostOutputHeight.EngineDefault, min, max);
        }
    }

    private static void LogE(Exception ex, string message) =>
        Log.Error(message, LogAspect.Presentation, ex.ToString());
}
