using OblaRo.Collections;
using OblaRo.Commands.Playback;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Drawings;
using OblaRo.Graphics.Media;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Presentation.Interaction;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.ViewModels.Presentation;
using Composition = OblaRo.Graphics.Composition.Composition;

namespace OblaRo.ViewModels;

/// <summary>
/// Base of the panes that draw a canvas. The content is a canvas list (the drawing path) and a
/// presentation host (the Obsidian path); which one drives the pane follows
/// <see cref="Globals.HasFeature_Obsidian"/>. The pane reports its available size to the canvas
/// context, keeps the timeline model in step with the content, and derives the content flags,
/// playback state, media problems and 3D model menus from whichever path is active.
/// </summary>
public abstract class CanvasViewModel : CloseableViewModelBase, ICanvasViewModel, ICanTransformToScreen
{
    private static readonly IReadOnlyArray<float> s_playbackRateOptions =
        ReadOnlyArray.AsReadOnlyArray(new[] { 0.25f, 0.5f, 0.75f, 1f, 1.25f, 1.5f, 2f });

    private ICanvasList _content;
    private IPresentationHost _contentHost;
    private Size _availableSize;
    private Size _availableResolution;
    private IScaleTranslateMatrix _transformToScreen = ScaleTranslateMatrix.Identity;
    private IndicatorHandleContext _pendingIndicatorHandle;
    private Id<Visual>? _contextualVisualId;
    private bool _isInteractionEnabled = true;
    private bool _isVideoHidden;
    private bool _canLockPaneContent;
    private bool _isPaneContentLocked;
    private float _selectedPlaybackRate = 1f;
    private float _volume = 100f;
    private bool _isMuted;
    private bool _isRegistered;
    private Composition _boundComposition;
    private string _modelMenuPath;
    private ModelInfo _modelInfo;
    private IReadOnlyList<ModelClipItem> _modelClips = Array.Empty<ModelClipItem>();
    private IReadOnlyList<ModelLayerItem> _modelLayers = Array.Empty<ModelLayerItem>();
    private IReadOnlyList<ModelEnvironmentItem> _modelEnvironments = Array.Empty<ModelEnvironmentItem>();
    private IReadOnlyList<ModelRenderMenuEntry> _modelRenderQualities = Array.Empty<ModelRenderMenuEntry>();

    public event EventHandler<ItemEventArgs<ICanvasList>> ContentChanged;
    public event EventHandler<ValueChangeEventArgs<Size>> AvailableResolutionChanged;
    public event EventHandler TransformChanged;

    /// <summary>
    /// The pane gets its own canvas list and presentation host from the context.
    /// </summary>
    protected CanvasViewModel(ICanvasViewModelContext canvasContext)
        : this(canvasContext.CreateHost(), canvasContext)
    {
    }

    /// <summary>
    /// The pane gets its own canvas list and renders through the given host.
    /// </summary>
    protected CanvasViewModel(IPresentationHost host, ICanvasViewModelContext canvasContext)
        : this(new CanvasList(canvasContext, canvasContext.OblaRoContext), host, canvasContext)
    {
    }

    /// <summary>
    /// The pane shows content and a host that the presentation context shares among its outputs.
    /// </summary>
    protected CanvasViewModel(ICanvasList content, IPresentationHost host, IPresentationContext presentationContext)
        : this(content, host, (ICanvasViewModelContext)presentationContext)
    {
    }

    private CanvasViewModel(ICanvasList content, IPresentationHost host, ICanvasViewModelContext canvasContext)
        : base(canvasContext)
    {
        CanvasContext = canvasContext;
        AutoRegisterWhileShown = true;
        SetViewSynchronizationEnabled(MediaProblems);

        TimelineModel = canvasContext.CreateTimelineModel();
        if (TimelineModel is { } timelineModel)
        {
            timelineModel.PositionChanged += TimelineModel_PositionChanged;
        }

        Content = content;

        CanvasContext.ResolutionChanged += CanvasContext_ResolutionChanged;
        AppSettings.Presentation.ModelViewer.PropertyChanged += ModelViewer_PropertyChanged;

        // Subclasses see the host bind before their own constructor body runs.
        ContentHost = host;

        RefreshModelRenderQualities();
    }

    #region Content

    private void BindContent(ICanvasList content)
    {

        content.DescendantCollectionChanged += Content_DescendantCollectionChanged;
        content.MediaStatusChanged += Content_MediaStatusChanged;
        content.ActiveCanvasChanged += Content_ActiveCanvasChanged;
        content.ActivePaneChanged += Content_ActivePaneChanged;

        // The drawing path drives the timeline model from the content's own timeline.
        if (!Globals.HasFeature_Obsidian && TimelineModel is { } timelineModel && content.Timeline is { } timeline)
        {
            timelineModel.Timeline = timeline;
        }
    }

    private void UnbindContent(ICanvasList content)
    {
        content.DescendantCollectionChanged -= Content_DescendantCollectionChanged;
        content.MediaStatusChanged -= Content_MediaStatusChanged;
        content.ActiveCanvasChanged -= Content_ActiveCanvasChanged;
        content.ActivePaneChanged -= Content_ActivePaneChanged;
    }

    private void Content_DescendantCollectionChanged(object sender, CollectionChangeEventArgs<CanvasDrawing> e)
    {
        OnContentChanged(e.Added, e.Removed);
    }

    private void Content_MediaStatusChanged(object sender, ValueChangeEventArgs<MediaStatus> e)
    {
        RefreshContentInfo();
        RefreshMediaProblems();
    }

    private void Content_ActiveCanvasChanged(object sender, ItemEventArgs<Canvas> e)
    {
        OnPropertyChanged(nameof(ActiveCanvas));
        RefreshContentInfo();
    }

    private void Content_ActivePaneChanged(object sender, ItemEventArgs<MediaPane> e)
    {
        RefreshContentInfo();
    }

    /// <summary>
    /// Called when drawings are added to or removed from the content. Removed drawings leave the
    /// selection, hover and contextual lists.
    /// </summary>
    protected virtual void OnContentChanged(IReadOnlyArray<CanvasDrawing> added, IReadOnlyArray<CanvasDrawing> removed)
    {
        if (removed is { Count: > 0 })
        {
            SelectedContent.RemoveAll(d => removed.Contains(d));
            HoveredContent.RemoveAll(d => removed.Contains(d));
            ContextualContent.RemoveAll(d => d is CanvasDrawing drawing && removed.Contains(drawing));
        }

        RefreshContentInfo();
        RefreshMediaProblems();
    }

    #endregion

    #region Host

    /// <summary>
    /// Subscribes to the host's state and clocks. The base constructor calls this before the
    /// subclass constructor body runs.
    /// </summary>
    protected virtual void BindHost(IPresentationHost host)
    {
        host.StateChanged += Host_StateChanged;
        host.ClockTicked += Host_ClockTicked;
        // What is drawn, moved or erased on the host is recorded in this pane's undo history.
        if (host.InteractionController is { } interaction)
            interaction.CommitApplied += Host_CommitApplied;

        if (Globals.HasFeature_Obsidian && TimelineModel is { } timelineModel)
        {
            timelineModel.PlaybackHost = host;
            timelineModel.ViewRangeSeed = GetInitialViewRange_Obsidian;
        }
    }

    protected virtual void UnbindHost(IPresentationHost host)
    {
        host.StateChanged -= Host_StateChanged;
        host.ClockTicked -= Host_ClockTicked;
        if (host.InteractionController is { } interaction)
            interaction.CommitApplied -= Host_CommitApplied;

        if (TimelineModel is { } timelineModel && ReferenceEquals(timelineModel.PlaybackHost, host))
        {
            timelineModel.PlaybackHost = null;
        }
    }

    private void Host_StateChanged(object sender, EventArgs e)
    {
        try
        {
            OnCompositionStateChanged();
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.Presentation);
        }
    }

    private void Host_CommitApplied(object sender, InteractionCommit commit) => UndoService.RecordInteractionCommit(commit);

    private void Host_ClockTicked(object sender, ClockSnapshot clocks)
    {
        // The clocks reach the timeline model, which raises the position change back here.
        TimelineModel?.SyncFromClocks(clocks);
        OnPropertyChanged(nameof(CanPlay));
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(HasActiveTimeline));
    }

    /// <summary>
    /// Called whenever the host publishes a new state. The content information is read again only
    /// when the composition itself changed.
    /// </summary>
    protected virtual void OnCompositionStateChanged()
    {
        var composition = ContentHost?.State.Composition;
        if (ReferenceEquals(composition, _boundComposition))
        {
            return;
        }

        _boundComposition = composition;
        RefreshContentInfo();
        RefreshMediaProblems();
        RefreshModelMenus().HandleFaulted(LogAspect.Presentation);
    }

    #endregion

    #region Timeline

    private void TimelineModel_PositionChanged(object sender, ValueChangeEventArgs<TimeSpan> e)
    {
        OnTimelinePositionChanged(e.Value);
    }

    protected virtual void OnTimelinePositionChanged(TimeSpan position)
    {
    }

    /// <summary>
    /// Gives the active and view ranges of the drawing path's timeline. False leaves the timeline
    /// model's ranges as they are.
    /// </summary>
    protected virtual bool TryGetTimelineRanges(out TimeRange active, out TimeRange view)
    {
        var timeline = Content?.Timeline;
        if (timeline is null || timeline.IsEmpty)
        {
            active = default;
            view = default;
            return false;
        }

        active = timeline.TotalRange;
        view = active;
        return true;
    }

    /// <summary>
    /// Gives the first view range of the Obsidian timeline for the given ranges and position.
    /// </summary>
    protected virtual TimeRange GetInitialViewRange_Obsidian(TimelineViewSeed seed) => seed.Total;

    /// <summary>
    /// Applies the ranges of <see cref="TryGetTimelineRanges"/> to the timeline model. The view
    /// range is replaced when asked to, or when none is set yet; a given view range wins.
    /// </summary>
    protected void ResetTimelineRanges(TimeRange? viewRange = null, bool resetViewRange = false)
    {
        if (TimelineModel is not { } timelineModel || !TryGetTimelineRanges(out var active, out var view))
        {
            return;
        }

        timelineModel.ActiveRange = active;
        if (resetViewRange || viewRange is not null || timelineModel.ViewRange.IsEmpty)
        {
            timelineModel.ViewRange = viewRange ?? view;
        }
    }

    /// <summary>
    /// Seeds the timeline model from the driving media clock of the host.
    /// </summary>
    protected void ResetTimelineRanges_Obsidian(bool resetViewRange = false)
    {
        if (TimelineModel is not { } timelineModel)
        {
            return;
        }

        timelineModel.PlaybackHost = ContentHost;
        timelineModel.ViewRangeSeed = GetInitialViewRange_Obsidian;

        if (ObsidianPlayback.GetMediaClock(this) is not { } clock)
        {
            return;
        }

        var total = new TimeRange(TimeSpan.Zero, clock.Duration ?? clock.PlaybackRange?.End ?? TimeSpan.Zero);
        var content = clock.PlaybackRange ?? total;
        timelineModel.ActiveRange = content;
        if (resetViewRange || timelineModel.ViewRange.IsEmpty)
        {
            timelineModel.ViewRange = GetInitialViewRange_Obsidian(new TimelineViewSeed(content, total, clock.Position));
        }
    }

    /// <summary>
    /// Whether the content plays: the driving media clock of the host, or the content timeline.
    /// </summary>
    protected bool IsPlaybackRunning => Globals.HasFeature_Obsidian
        ? ObsidianPlayback.GetMediaClock(this)?.IsRunning ?? false
        : Content?.Timeline?.IsPlaying ?? false;

    #endregion

    #region Size and transform

    /// <summary>
    /// Called when the available size changes. By default the resolution follows the size.
    /// </summary>
    protected virtual void OnAvailableSizeChanged()
    {
        AvailableResolution = AvailableSize;
    }

    private void CanvasContext_ResolutionChanged(object sender, ValueChangeEventArgs<SizeI> e)
    {
        RefreshTransformToScreen();
    }

    /// <summary>
    /// Fits the canvas resolution within the available size, centred: a 1920x1080 canvas in an
    /// 800x600 pane scales by 0.4167 and moves down by 75.
    /// </summary>
    private void RefreshTransformToScreen()
    {
        var resolution = CanvasContext.Resolution;
        var available = AvailableSize;
        IScaleTranslateMatrix transform = ScaleTranslateMatrix.Identity;
        if (resolution.Width > 0 && resolution.Height > 0 && !available.IsEmpty)
        {
            var scale = Math.Min(available.Width / resolution.Width, available.Height / resolution.Height);
            var translate = new Vector((available.Width - resolution.Width * scale) / 2f,
                                       (available.Height - resolution.Height * scale) / 2f);
            transform = new ScaleTranslateMatrix(new Vector(scale, scale), translate);
        }

        if (transform.Equals(_transformToScreen))
        {
            return;
        }

        _transformToScreen = transform;
        Notifier.RaiseEvent(TransformChanged);
        OnPropertyChanged(nameof(TransformToScreen));
    }

    public IScaleTranslateMatrix TransformToScreen => _transformToScreen;

    public Size AvailableSize
    {
        get => _availableSize;
        set
        {
            if (!Notifier.SetProperty(ref _availableSize, value))
            {
                return;
            }

            OnAvailableSizeChanged();
            RefreshTransformToScreen();
        }
    }

    public Size AvailableResolution
    {
        get => _availableResolution;
        protected set
        {
            if (!Notifier.SetProperty(ref _availableResolution, value, out var previous))
            {
                return;
            }

            Notifier.RaiseEvent(AvailableResolutionChanged, new ValueChangeEventArgs<Size>(value, previous));
        }
    }

    #endregion

    #region View lifecycle

    /// <summary>
    /// While true the pane is registered with its canvas context from appearing to disappearing.
    /// Panes that stay registered for their lifetime turn it off and register themselves.
    /// </summary>
    protected bool AutoRegisterWhileShown { get; set; }

    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();
        if (AutoRegisterWhileShown && !_isRegistered)
        {
            _isRegistered = true;
            CanvasContext.RegisterViewModel(this);
        }

        RefreshContentInfo();
    }

    protected override void OnViewDisappeared()
    {
        if (_isRegistered)
        {
            _isRegistered = false;
            CanvasContext.UnregisterViewModel(this);
        }

        base.OnViewDisappeared();
    }

    #endregion

    #region Panes

    public void SetNextPaneActive()
    {
        if (Globals.HasFeature_Obsidian)
        {
            ContentHost?.Post(new CycleActiveRegionMessage(1));
        }
        else
        {
            Content?.MediaContainer?.SetNextPaneActive();
        }
    }

    public void SetPreviousPaneActive()
    {
        if (Globals.HasFeature_Obsidian)
        {
            ContentHost?.Post(new CycleActiveRegionMessage(-1));
        }
        else
        {
            Content?.MediaContainer?.SetPreviousPaneActive();
        }
    }

    public bool CanLockPaneContent
    {
        get => _canLockPaneContent;
        set => Notifier.SetProperty(ref _canLockPaneContent, value);
    }

    /// <summary>
    /// Locks or unlocks the content of the panes: the composition's lock flag on the Obsidian path,
    /// every pane of the media container on the drawing path.
    /// </summary>
    public bool IsPaneContentLocked
    {
        get => _isPaneContentLocked;
        set
        {
            if (!Notifier.SetProperty(ref _isPaneContentLocked, value))
            {
                return;
            }

            if (Globals.HasFeature_Obsidian)
            {
                if (ContentHost is { } host && host.State.Composition is { } composition && composition.IsPaneContentLocked != value)
                {
                    host.Attach(composition with { IsPaneContentLocked = value });
                }
            }
            else if (Content?.MediaContainer?.Panes is { } panes)
            {
                foreach (var pane in panes.OfType<MediaPane>())
                {
                    pane.IsContentLocked = value;
                }
            }
        }
    }

    #endregion

    #region Content information

    /// <summary>
    /// Reads the content flags again and announces them: what the content holds, what the active
    /// pane shows, whether media is loaded or failed, and whether the video is hidden.
    /// </summary>
    public void RefreshContentInfo()
    {
        if (Globals.HasFeature_Obsidian)
        {
            RefreshContentInfo_Obsidian();
        }
        else
        {
            RefreshContentInfo_Drawing();
        }

        OnPropertyChanged(nameof(IsMediaLoaded));
        OnPropertyChanged(nameof(IsMediaFailed));
        OnPropertyChanged(nameof(HasPageContent));
        OnPropertyChanged(nameof(HasAudiovisualContent));
        OnPropertyChanged(nameof(HasDepositionContent));
        OnPropertyChanged(nameof(HasAudiovisualOrDepositionContent));
        OnPropertyChanged(nameof(IsPageContentActive));
        OnPropertyChanged(nameof(IsAudiovisualContentActive));
        OnPropertyChanged(nameof(IsDepositionContentActive));
        OnPropertyChanged(nameof(IsAudiovisualOrDepositionContentActive));
        OnPropertyChanged(nameof(HasActiveTimeline));
        OnPropertyChanged(nameof(CanPlay));
        OnPropertyChanged(nameof(CanPause));
    }

    private void RefreshContentInfo_Obsidian()
    {
        var state = ContentHost?.State ?? CompositionState.Empty;
        var composition = state.Composition;
        var descriptors = composition.Root
            .FindVisuals(v => v.IsMedia())
            .Select(v => v.Key.TryGetMediaDescriptor(out var d) ? d : null)
            .Where(d => d is not null)
            .ToList();

        var activePane = PresentationSceneReader.GetActivePaneIndex(state);
        var activeMedia = PresentationSceneReader.FindPaneMedia(composition, activePane);
        var activeDescriptor = activeMedia is not null && activeMedia.Key.TryGetMediaDescriptor(out var ad) ? ad : null;
        var depositionPanes = PresentationSceneReader.FindDepositionPanes(composition, state.Clocks);

        IsMediaLoaded = composition != Composition.Empty && descriptors.Count > 0 && state.ContentReady;
        IsMediaFailed = state.MediaFaults.Count > 0;
        HasPageContent = descriptors.Any(IsPageDescriptor);
        HasAudiovisualContent = descriptors.Any(d => d.IsTimeBased());
        HasDepositionContent = depositionPanes.Count > 0;
        IsPageContentActive = activeDescriptor is not null && IsPageDescriptor(activeDescriptor);
        IsAudiovisualContentActive = activeDescriptor is not null && activeDescriptor.IsTimeBased();
        IsDepositionContentActive = depositionPanes.Contains(activePane);
        IsVideoHidden = PresentationSceneReader.ReadVideoHidden(composition, state.Clocks);

        var (paneControlsEnabled, contentLocked) = PresentationSceneReader.ReadPaneContentLock(composition);
        CanLockPaneContent = paneControlsEnabled;
        // The field is written directly so reading the composition does not write it back.
        Notifier.SetProperty(ref _isPaneContentLocked, contentLocked, nameof(IsPaneContentLocked));
    }

    private void RefreshContentInfo_Drawing()
    {
        var content = Content;
        if (content is null)
        {
            return;
        }

        var drawings = content.DescendantMediaDrawings;
        var activeMedia = content.ActivePane?.ActiveMedia;
        var scriptCanvas = content.ActiveCanvas as IScriptCanvas;

        IsMediaLoaded = content.MediaStatus == MediaStatus.Loaded;
        IsMediaFailed = content.MediaStatus is MediaStatus.Missing or MediaStatus.Error || drawings.Any(d => d.HasFailedMedia);
        HasPageContent = drawings.Any(d => d is ImageDrawing);
        HasAudiovisualContent = drawings.Any(d => d is AudiovisualDrawing);
        HasDepositionContent = content.Descendants.Any(d => d is DesignationTextDrawing) || scriptCanvas?.CurrentScene is IDesignationAnimation;
        IsPageContentActive = activeMedia is ImageDrawing;
        IsAudiovisualContentActive = activeMedia is AudiovisualDrawing;
        IsDepositionContentActive = scriptCanvas?.CurrentScene is IDesignationAnimation;
        IsVideoHidden = scriptCanvas is { IsEmpty: false }
            ? !scriptCanvas.IsVideoVisible()
            : activeMedia is AudiovisualDrawing { IsVisible: false };

        var panes = content.MediaContainer?.ActivePanes;
        CanLockPaneContent = panes is { Count: > 1 };
        Notifier.SetProperty(ref _isPaneContentLocked, panes?.Any(p => p.IsContentLocked) ?? false, nameof(IsPaneContentLocked));
    }

    private static bool IsPageDescriptor(MediaDescriptor descriptor)
        => descriptor is MediaDescriptor.Image or MediaDescriptor.PdfDocument;

    public bool IsMediaLoaded { get; private set; }

    public bool IsMediaFailed { get; private set; }

    public bool HasPageContent { get; private set; }

    public bool HasAudiovisualContent { get; private set; }

    public bool HasDepositionContent { get; private set; }

    public bool HasAudiovisualOrDepositionContent => HasAudiovisualContent || HasDepositionContent;

    public bool IsPageContentActive { get; private set; }

    public bool IsAudiovisualContentActive { get; private set; }

    public bool IsDepositionContentActive { get; private set; }

    public bool IsAudiovisualOrDepositionContentActive => IsAudiovisualContentActive || IsDepositionContentActive;

    public bool IsVideoHidden
    {
        get => _isVideoHidden;
        protected set => Notifier.SetProperty(ref _isVideoHidden, value);
    }

    bool ICanvasViewModel.IsVideoHidden
    {
        get => IsVideoHidden;
        set => IsVideoHidden = value;
    }

    #endregion

    #region Media problems

    /// <summary>
    /// Lists the media that could not be shown: missing files, and media that failed to load.
    /// Problems already listed for a record stay, so a dismissed entry returns only when the media
    /// fails again.
    /// </summary>
    private void RefreshMediaProblems()
    {
        if (Globals.HasFeature_Obsidian)
        {
            RefreshMediaProblems_Obsidian().HandleFaulted(LogAspect.Presentation);
            return;
        }

        var content = Content;
        if (content is null)
        {
            return;
        }

        foreach (var drawing in content.DescendantMediaDrawings)
        {
            foreach (var record in drawing.MissingMedia)
            {
                AddMediaProblem(record, MediaProblem.Missing);
            }

            foreach (var record in drawing.ErroredMedia)
            {
                AddMediaProblem(record, MediaProblem.Unknown);
            }
        }
    }

    private async Task RefreshMediaProblems_Obsidian()
    {
        var state = ContentHost?.State;
        if (state is null || state.MediaFaults.Count == 0 || !CanvasContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            foreach (var fault in state.MediaFaults)
            {
                var info = PresentationSceneReader.FindDisplayInfo(state.Composition, fault.Descriptor);
                var record = PresentationSceneReader.ResolveFaultSubject(await PresentationSceneReader.ResolveRecord(info, caseContext.Repository));
                if (record is not null)
                {
                    AddMediaProblem(record, fault.Kind == MediaFaultKind.Missing ? MediaProblem.Missing : MediaProblem.Unknown, fault.Descriptor.Path);
                }
            }
        }
    }

    private void AddMediaProblem(IMediaRecord record, MediaProblem problem, string path = null)
    {
        if (MediaProblems.Any(p => p.Problem == problem && p.Record.IsEquivalent(record)))
        {
            return;
        }

        MediaProblems.Add(new MediaProblemViewModel(record, path ?? (record as IMediaRecordWithFile)?.GetAbsoluteFilePath(), problem, this));
    }

    public ObservableList<MediaProblemViewModel> MediaProblems { get; } = new();

    #endregion

    #region Playback

    public bool HasActiveTimeline => Globals.HasFeature_Obsidian
        ? ObsidianPlayback.HasMedia(this)
        : Content?.Timeline is { IsEmpty: false };

    public bool CanPlay => Globals.HasFeature_Obsidian
        ? ObsidianPlayback.GetMediaClock(this) is { IsRunning: false }
        : Content?.Timeline?.CanPlay ?? false;

    public bool CanPause => Globals.HasFeature_Obsidian
        ? ObsidianPlayback.GetMediaClock(this) is { IsRunning: true }
        : Content?.Timeline?.CanPause ?? false;

    public IReadOnlyArray<float> PlaybackRateOptions => s_playbackRateOptions;

    public float SelectedPlaybackRate => _selectedPlaybackRate;

    /// <summary>
    /// Plays at the given rate: on the Obsidian path the controller keeps it for the next play, on
    /// the drawing path a playing timeline changes speed at once.
    /// </summary>
    public void SelectPlaybackRate(float rate)
    {
        if (rate <= 0f || !Notifier.SetProperty(ref _selectedPlaybackRate, rate, nameof(SelectedPlaybackRate)))
        {
            return;
        }

        if (Globals.HasFeature_Obsidian)
        {
            if (ContentHost is not null)
            {
                ObsidianPlayback.SetRate(this, rate);
            }
        }
        else if (Content?.Timeline is { IsPlaying: true } timeline)
        {
            timeline.ContinuouslySeek(rate).HandleFaulted(LogAspect.Playback);
        }
    }

    /// <summary>
    /// The volume in percent, 0 to 100.
    /// </summary>
    public float Volume
    {
        get => _volume;
        set
        {
            value = Math.Clamp(value, 0f, 100f);
            if (!Notifier.SetProperty(ref _volume, value))
            {
                return;
            }

            ApplyAudio();
            OnPropertyChanged(nameof(VolumeText));
        }
    }

    public bool IsMuted
    {
        get => _isMuted;
        set
        {
            if (!Notifier.SetProperty(ref _isMuted, value))
            {
                return;
            }

            ApplyAudio();
            OnPropertyChanged(nameof(VolumeText));
        }
    }

    public string VolumeText => IsMuted ? "Muted" : $"{Math.Round(Volume)}%";

    private void ApplyAudio()
    {
        if (Globals.HasFeature_Obsidian)
        {
            if (ContentHost is not null)
            {
                ObsidianPlayback.SetAudio(this, null, Volume / 100f, IsMuted);
            }

        }
    }

    #endregion

    #region 3D models

    /// <summary>
    /// Rebuilds the clip, layer and environment menus for the 3D model of the active pane. They
    /// are empty when the active pane shows no model.
    /// </summary>
    private async Task RefreshModelMenus()
    {
        var state = ContentHost?.State;
        var activePane = state is null ? 0 : PresentationSceneReader.GetActivePaneIndex(state);
        var media = state is null ? null : PresentationSceneReader.FindPaneMedia(state.Composition, activePane);

        if (media is null
            || !media.Key.TryGetMediaDescriptor(out var descriptor)
            || descriptor is not MediaDescriptor.Model model
            || media.Style.Fill is not Graphics.Brush.Content fill)
        {
            SetModelMenus(Array.Empty<ModelClipItem>(), Array.Empty<ModelLayerItem>(), Array.Empty<ModelEnvironmentItem>());
            return;
        }

        if (_modelMenuPath != model.Path)
        {
            _modelInfo = CanvasContext.MediaContext.ModelLoader.Probe(model.Path);
            _modelMenuPath = model.Path;
        }

        var info = _modelInfo ?? ModelInfo.Empty;

        // The clips stored with the shown model scene win over the probed ones, as does its
        // selection.
        IReadOnlyList<ModelAnimationClip> clips = info.Animations.Select(a => new ModelAnimationClip(a)).ToList();
        int? selected = info.DefaultAnimation?.Index;
        if (CanvasContext.Case.TryHold(out var caseContext))
        {
            using (caseContext)
            {
                if (await PresentationSceneReader.ResolvePaneRecord(state.Composition, activePane, caseContext.Repository) is ModelScene scene)
                {
                    var attributes = scene.GetAttributes();
                    if (attributes.Clips.Count > 0)
                    {
                        clips = attributes.Clips;
                    }

                    selected = attributes.AnimationIndex >= 0 ? attributes.AnimationIndex : null;
                }
            }
        }

        var environments = ModelEnvironmentItem.Build(
            this,
            ModelEnvironmentStore.List(OblaRoContext.Paths),
            fill.Environment,
            fill.CustomEnvironment);

        SetModelMenus(
            ModelClipItem.Build(this, clips, selected),
            ModelLayerItem.Build(this, info.Nodes, fill.HiddenNodes),
            environments.Where(e => e is not null).ToList());
    }

    private void SetModelMenus(IReadOnlyList<ModelClipItem> clips, IReadOnlyList<ModelLayerItem> layers, IReadOnlyList<ModelEnvironmentItem> environments)
    {
        _modelClips = clips;
        _modelLayers = layers;
        _modelEnvironments = environments;
        OnPropertyChanged(nameof(ModelClips));
        OnPropertyChanged(nameof(HasModelClips));
        OnPropertyChanged(nameof(ModelLayers));
        OnPropertyChanged(nameof(HasModelLayers));
        OnPropertyChanged(nameof(ModelEnvironments));
    }

    /// <summary>
    /// Brings the render quality menu in line with the model viewer settings. The entries are
    /// updated in place once built, so an open menu follows.
    /// </summary>
    public virtual void RefreshModelRenderQualities()
    {
        var settings = AppSettings.Presentation.ModelViewer;
        var passes = settings.ResolvePasses();
        if (_modelRenderQualities.Count == 0)
        {
            _modelRenderQualities = ModelRenderMenuEntry.Build(this, settings.RenderQuality, passes);
            OnPropertyChanged(nameof(ModelRenderQualities));
        }
        else
        {
            ModelRenderMenuEntry.Update(_modelRenderQualities, settings.RenderQuality, passes);
        }
    }

    private void ModelViewer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (ModelViewerSettings.IsRenderQualityProperty(e.PropertyName))
        {
            RefreshModelRenderQualities();
        }
    }

    public IReadOnlyList<ModelClipItem> ModelClips => _modelClips;

    public bool HasModelClips => _modelClips.Count > 0;

    public IReadOnlyList<ModelLayerItem> ModelLayers => _modelLayers;

    public bool HasModelLayers => _modelLayers.Count > 0;

    public IReadOnlyList<ModelEnvironmentItem> ModelEnvironments => _modelEnvironments;

    public IReadOnlyList<ModelRenderMenuEntry> ModelRenderQualities => _modelRenderQualities;

    #endregion

    #region Properties

    public ICanvasViewModelContext CanvasContext { get; }

    ICanvasContext IHasCanvasContext.CanvasContext => CanvasContext;

    /// <summary>
    /// The canvas list the pane shows. Replacing it moves the pane's handlers to the new list and
    /// raises <see cref="ContentChanged"/>.
    /// </summary>
    public ICanvasList Content
    {
        get => _content;
        set
        {
            if (!Notifier.SetProperty(ref _content, value, out var previous))
            {
                return;
            }

            if (previous is not null)
            {
                UnbindContent(previous);
            }

            if (value is not null)
            {
                BindContent(value);
            }

            Notifier.RaiseEvent(ContentChanged, new ItemEventArgs<ICanvasList>(value));
            OnPropertyChanged(nameof(ActiveCanvas));
            RefreshContentInfo();
        }
    }

    /// <summary>
    /// The host the pane renders through. Replacing it moves the pane's handlers to the new host.
    /// </summary>
    public IPresentationHost ContentHost
    {
        get => _contentHost;
        set
        {
            if (!Notifier.SetProperty(ref _contentHost, value, out var previous))
            {
                return;
            }

            if (previous is not null)
            {
                UnbindHost(previous);
            }

            if (value is not null)
            {
                BindHost(value);
            }
        }
    }

    public ICanvas ActiveCanvas => Content?.ActiveCanvas;

    public ITimelineViewModel TimelineModel { get; }

    public IObservableList<ICanvasDrawing> ContextualContent { get; } = new ObservableList<ICanvasDrawing>();

    public ObservableList<CanvasDrawing> SelectedContent { get; } = new();

    public ObservableList<CanvasDrawing> HoveredContent { get; } = new();

    public IndicatorHandleContext PendingIndicatorHandle
    {
        get => _pendingIndicatorHandle;
        set => Notifier.SetProperty(ref _pendingIndicatorHandle, value);
    }

    public Id<Visual>? ContextualVisualId
    {
        get => _contextualVisualId;
        set => Notifier.SetProperty(ref _contextualVisualId, value);
    }

    public bool IsInteractionEnabled
    {
        get => _isInteractionEnabled;
        protected set => Notifier.SetProperty(ref _isInteractionEnabled, value);
    }

    #endregion
}
