using System.ComponentModel;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Playback;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Dto.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.Utils;
using OblaRo.ViewModels;
using Composition = OblaRo.Graphics.Composition.Composition;
using TaskExtensions = OblaRo.Extensions.TaskExtensions;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Registered as one shared instance behind IDesignationEditorViewModel, so its fields, preloaded
/// media and subscriptions persist between showings of the view.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IDesignationEditorViewModel))]
public class DesignationEditorViewModel : CanvasViewModel, IDesignationEditorViewModel, ILinkTuningHost
{
    /// <summary>
    /// Identifies the editor's main-canvas composition.
    /// </summary>
    private static readonly SceneComposeContext EditorSceneContext =
        SceneComposeContext.Initial with
        {
            WholeFileVideoKey = true,
        };

    /// <summary>
    /// Used by OnTimelinePositionChanged: if a pending load seek targets 10.000 s and the position
    /// reports 10.150 s, the 150 ms gap exceeds this and the seek is issued again; a report of
    /// 10.050 s leaves the seek pending.
    /// </summary>
    private static readonly TimeSpan LoadSeekTolerance = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Builds the text-edit dialog used by EditText from the case context held for that call.
    /// </summary>
    private readonly Func<ICaseContext, IEditTranscriptTextViewModel> _editTextFactory;
    /// <summary>
    /// Used by EditPageLine for its prompt, and passed to every LinkViewModel created in
    /// CreateLinkRow.
    /// </summary>
    private readonly Func<IPageLinePromptDialogViewModel> _pageLinePromptFactory;
    private RecordOption<Highlighter>? _selectedHighlighter;
    private DesignationRecordSet _activeRecordSet;
    private ILinkViewModel? _selectedLink;
    /// <summary>
    /// Number of loads in progress. TrySetActiveInternal raises it for its whole run, and the
    /// blank-canvas task raises it again. While it is nonzero, IsBusy is true, selecting a link
    /// does not start tuning, tune-position tracking is paused, mode changes cannot be refused and
    /// a finished recompose gives way.
    /// </summary>
    private int _contentUpdateCount;
    private bool _isScrollingTextEnabled;
    private bool _isDesignationVideoVisible;
    private bool _selectedDesignationHasVideo;
    private bool _selectedDesignationVideoIsMissing;
    /// <summary>
    /// True when the timeline position differs from the saved time for the current tuning mode.
    /// UpdateTunePositionUnsaved sets it; saves, loads and mode changes clear it.
    /// </summary>
    private bool _isTunePositionUnsaved;
    private string? _activeSegmentFilename;
    private float _videoZoom;
    private float _videoCenterX;
    private float _videoCenterY;
    /// <summary>
    /// Position of the last scrolling-text check in OnTimelinePositionChanged. Moves smaller than
    /// _scrollingTextRefreshInterval from here are skipped.
    /// </summary>
    private TimeSpan _scrollingTextRefreshLastPosition;
    /// <summary>
    /// Set while zoom and centre properties are written from loaded content or from computed
    /// bounds. Under the feature flag, OnVideoZoomChanged and OnVideoCenterChanged return while it
    /// is set, so these writes do not apply the zoom a second time.
    /// </summary>
    private bool _isSettingZoomFromContent;

    /// <summary>
    /// The last compose, used to skip a recompose when the designation did not
    /// change in a way that affects the scene.
    /// </summary>
    private string? _composedSceneSignature;
    /// <summary>
    /// True while a RecomposeSceneIfChanged_Obsidian loop is running. Guarded by SyncLock together
    /// with _recomposeRequested.
    /// </summary>
    private bool _isRecomposing;
    /// <summary>
    /// Set on every recompose request. The running loop clears it before each pass, so any number
    /// of requests made during a pass lead to exactly one more pass.
    /// </summary>
    private bool _recomposeRequested;

    /// <summary>
    /// A seek to repeat once the content for the given clock driver is ready.
    /// </summary>
    private (SemanticKey? MediaClockDriver, TimeSpan Position)? _pendingLoadSeek;

    /// <summary>
    /// The record set TrySetActive was last asked to load, used to skip
    /// repeated requests for an equivalent record set.
    /// </summary>
    private DesignationRecordSet _lastTrySetActive;

    // Length-checking and the change-confirmation dialog,
    // serialised so they never show two at a time.
    private readonly TuneSaveCheckGate _saveCheck = new();

    /// <summary>
    /// Refuses a link delete while another is running or soon after the row order changed.
    /// DeleteLink opens and closes it; Links_ItemsChanged reports row moves to it.
    /// </summary>
    private readonly LinkDeleteGate _linkDeleteGate = new();
    // AutoIds of the link rows in order - a move detector.
    private readonly object _linkRowsSync = new();
    /// <summary>
    /// Replaced as a whole under _linkRowsSync each time the Links collection changes, and compared
    /// against the new ids to detect a move.
    /// </summary>
    private int[] _linkRowIds = Array.Empty<int>();

    /// <summary>
    /// Minimum position change (0.1 s) between scrolling-text checks in OnTimelinePositionChanged.
    /// </summary>
    private TimeSpan _scrollingTextRefreshInterval = TimeSpan.FromSeconds(0.1);
    /// <summary>
    /// Tracks a running tune preview under the feature flag. OnTimelinePositionChanged asks it each
    /// tick whether to stop, clamp or let the position run.
    /// </summary>
    private readonly TunePreviewMonitor _tuneMonitor = new();

    /// <summary>
    /// Drawings for the next scene's media, filled in the background by PreloadNextSceneMedia.
    /// Without the feature flag, TrySetActiveInternal can show one of them instead of doing a full
    /// media load.
    /// </summary>
    protected ReferenceHoldingList<AudiovisualDrawing> Preloaded { get; } = new();
    public ObservableList<RecordOption<Highlighter>> Highlighters { get; } = [];
    /// <summary>
    /// Copies of up to three transcript lines around the current position, rebuilt by
    /// RebuildScrollingText on the main thread.
    /// </summary>
    public ObservableList<ITranscriptLineViewModel> DesignationLines { get; } = [];
    /// <summary>
    /// One LinkViewModel row per link of the active designation that is not deleted. Its
    /// ItemsChanged event drives the delete gate's move detection.
    /// </summary>
    public ObservableList<ILinkViewModel> Links { get; } = [];

    public DesignationEditorViewModel(
        Func<ICaseContext, IEditTranscriptTextViewModel> editTextFactory,
        IPresentationComposer composer,
        IPresentationHost contentHost,
        ITranscriptToolkit transcriptToolkit,
        IMediaProvider mediaProvider,
        IWorkList workList,
        IDesignationEditorContext canvasContext,
        Func<IPageLinePromptDialogViewModel> pageLinePromptFactory)
        : base(contentHost, canvasContext)
    {
        // The content is not cropped, and its aspect follows the presentation setting.
        // PresentationSettings_PropertyChanged keeps the aspect current afterwards.
        ContentHost.CropToContent = false;
        ContentHost.Aspect = OblaRoContext.AppSettings.Presentation.Aspect;
        // Subscribed here rather than in OnViewAppeared, so a changed aspect is applied even while
        // the view is hidden.
        OblaRoContext.AppSettings.Presentation.PropertyChanged += PresentationSettings_PropertyChanged;
        if (ContentHost.Playback is { } playback)
        {
            // Clip ranges on the playback object are turned off for this editor; the editor sets
            // its own cue ranges through UpdateCueRange.
            playback.ClipRangesEnabled = false;
        }

        // Every TrySetActive load runs under a token of this operation, which appears in the work
        // list under the given name.
        SetActiveRecordSetOp = new WorkOperation("Load designation editor content", workList);
        // The tuning model holds the clip start, clip stop and link times and the current mode.
        // Its reset and mode events are handled below, so leaving a mode can trigger a save check.
        TuningModel = CanvasContext.CreateTuningModel();
        TuningModel.TunePositionReset += TuningModel_TunePositionReset;
        TuningModel.ModeChanging += TuningModel_ModeChanging;
        TuningModel.ModeChanged += TuningModel_ModeChanged;
        _editTextFactory = editTextFactory;
        _pageLinePromptFactory = pageLinePromptFactory;
        MediaProvider = mediaProvider;
        SelectedDesignationVideoIsMissing = false;
        SelectedDesignationHasVideo = false;
        // Editing goes through the view model's commands rather than direct canvas interaction.
        IsInteractionEnabled = false;
        TranscriptToolkit = transcriptToolkit;
        DisplayName = "Designation Editor";
        // Keeps the timeline view centred on the position as it moves.
        TimelineModel.RepositionToCenter = true;
        TimelineModel.PropertyChanged += TimelineModel_PropertyChanged;
        this.SetViewSynchronizationEnabled(DesignationLines, true);
        this.SetViewSynchronizationEnabled(Links, true);
        // Every change to the link rows updates _linkRowIds and can report a move to the delete
        // gate.
        Links.ItemsChanged += Links_ItemsChanged;
        // A record selected anywhere in the app is routed to RefreshSelection, which loads it if
        // it resolves to a designation scene.
        ViewModelContext.AppMessenger.Register<RecordSelectionChangedMessage>(this, HandleRecordSelectionChanged);
    }

    protected IMediaProvider MediaProvider { get; }
    protected WorkOperation SetActiveRecordSetOp { get; }
    protected bool SuppressChangeConfirmation { get; set; }
    public bool IsBusy => _contentUpdateCount > 0;

    public ITranscriptToolkit TranscriptToolkit { get; }

    public ITuningViewModel TuningModel { get; }

    public bool IsTunePositionUnsaved
    {
        get => _isTunePositionUnsaved;
        set => Notifier.SetProperty(ref _isTunePositionUnsaved, value);
    }

    /// <summary>
    /// Changing the selection writes the highlighter to the designation, unless the new option
    /// refers to the same highlighter id as the old one.
    /// </summary>
    public RecordOption<Highlighter>? SelectedHighlighter
    {
        get => _selectedHighlighter;
        set
        {
            RecordOption<Highlighter>? previous = default;
            if (!Notifier.SetProperty(ref _selectedHighlighter, value, ref previous, true))
            {
                return;
            }

            // Options are rebuilt as new objects by RebuildHighlighterOptions. Moving to an option
            // with the same id keeps the stored value but skips the save and the notifications.
            if (previous?.Value != null && previous.Value.Id == value?.Value?.Id)
            {
                return;
            }

            // Persisting runs in the background. OnSelectedHighlighterChanged returns at once if
            // the id already matches the designation, as it does when the selection is set from
            // loaded data.
            TaskExtensions.HandleFaulted(OnSelectedHighlighterChanged());
            OnPropertyChanged(nameof(SelectedHighlighter));
            // Each option computes its selected state by comparing with SelectedHighlighter, so
            // both the old and the new option must announce that the state changed.
            previous?.RaiseIsSelectedPropertyChanged();
            value?.RaiseIsSelectedPropertyChanged();
        }
    }

    public DesignationRecordSet ActiveRecordSet
    {
        get => _activeRecordSet;
        private set => Notifier.SetProperty(ref _activeRecordSet, value);
    }

    public string? ActiveSegmentFilename
    {
        get => _activeSegmentFilename;
        private set => Notifier.SetProperty(ref _activeSegmentFilename, value);
    }

    /// <summary>
    /// Selecting a link from the list also starts tuning it, unless a load is in progress.
    /// </summary>
    public ILinkViewModel? SelectedLink
    {
        get => _selectedLink;
        set
        {
            // Clearing the selection is ignored while rows exist, so a list control that deselects
            // does not drop the tuned link. Internal code clears it through SetSelectedLinkCore
            // instead.
            if (value == null && Links.Count != 0)
            {
                return;
            }

            if (!SetSelectedLinkCore(value))
            {
                return;
            }

            // During a load, TrySetActiveInternal selects the link itself and starts tuning with
            // SetLinkTuningActive, so starting it here as well is skipped.
            if (value != null && _contentUpdateCount == 0)
            {
                TaskExtensions.HandleFaulted(TuneLink(value));
            }
        }
    }

    /// <summary>
    /// Stores and announces the selected link without starting tuning. It returns false when the
    /// value did not change. Loads, mode changes and row rebuilds use it.
    /// </summary>
    private bool SetSelectedLinkCore(ILinkViewModel? value)
    {
        ILinkViewModel? previous = default;
        if (!Notifier.SetProperty(ref _selectedLink, value, ref previous, true, nameof(SelectedLink)))
        {
            return false;
        }

        OnPropertyChanged(nameof(SelectedLink));
        return true;
    }

    /// <summary>
    /// Toggling writes the ScrollText attribute via OnScrollingTextChanged, which returns without
    /// writing when the attribute already matches (as when set from the designation itself).
    /// </summary>
    public bool IsScrollingTextEnabled
    {
        get => _isScrollingTextEnabled;
        set
        {
            bool previous = default;
            if (!Notifier.SetProperty(ref _isScrollingTextEnabled, value, ref previous, true))
            {
                return;
            }

            TaskExtensions.HandleFaulted(OnScrollingTextChanged());
            OnPropertyChanged(nameof(IsScrollingTextEnabled));
        }
    }

    public bool IsDesignationVideoVisible
    {
        get => _isDesignationVideoVisible;
        private set
        {
            bool previous = default;
            if (!Notifier.SetProperty(ref _isDesignationVideoVisible, value, ref previous, true))
            {
                return;
            }

            OnPropertyChanged(nameof(IsDesignationVideoVisible));
        }
    }

    public bool SelectedDesignationHasVideo
    {
        get => _selectedDesignationHasVideo;
        private set
        {
            bool previous = default;
            if (!Notifier.SetProperty(ref _selectedDesignationHasVideo, value, ref previous, true))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedDesignationHasVideo));
        }
    }

    /// <summary>
    /// Set during a load when the segment is synced to a transcript but its media file cannot be
    /// found.
    /// </summary>
    public bool SelectedDesignationVideoIsMissing
    {
        get => _selectedDesignationVideoIsMissing;
        private set
        {
            bool previous = default;
            if (!Notifier.SetProperty(ref _selectedDesignationVideoIsMissing, value, ref previous, true))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedDesignationVideoIsMissing));
        }
    }

    /// <summary>
    /// The link created by the latest AddLink call.
    /// </summary>
    public Link? LastAddLink { get; set; }

    /// <summary>
    /// Tells whether a tune preview is playing. Under the feature flag the tune monitor answers;
    /// otherwise the timeline must be playing with its cue range equal to the preview range for the
    /// current position.
    /// </summary>
    public bool IsPlayingPreview
    {
        get
        {
            if (Globals.HasFeature_Obsidian)
            {
                return _tuneMonitor.IsPreviewActive;
            }

            var timeline = TimelineModel.Timeline;
            var isPlaying = timeline?.IsPlaying ?? false;
            // A pending SeekToOnPause is preferred, since that is the point the preview will
            // return to; without one, the live position is used.
            var position = timeline?.SeekToOnPause ?? timeline?.Position ?? TimeSpan.Zero;
            if (!isPlaying || !TryGetPreviewCueRange(position, out var previewRange, out _))
            {
                return false;
            }

            return timeline != null && timeline.CueRange.IsEquivalent(previewRange);
        }
    }

    public override bool IsInputFocusable => true;

    /// <summary>
    /// A zoom of exactly 1 shows the full frame; anything above it counts as zoomed.
    /// </summary>
    public bool IsVideoZoomed => VideoZoom > 1f;

    public float VideoZoom
    {
        get => _videoZoom;
        set
        {
            float previous = default;
            // The stored value is limited to 1–100: setting 0.5 stores 1 and setting 250 stores
            // 100. OnVideoZoomChanged receives the value as passed.
            if (!Notifier.SetProperty(ref _videoZoom, value.Constrain(1f, 100f), ref previous, true))
            {
                return;
            }

            OnVideoZoomChanged(value);
            OnPropertyChanged(nameof(IsVideoZoomed));
            OnPropertyChanged(nameof(VideoZoom));
        }
    }

    public float VideoCenterX
    {
        get => _videoCenterX;
        set
        {
            float previous = default;
            // The centre is a normalized coordinate limited to 0–1, as is VideoCenterY.
            if (!Notifier.SetProperty(ref _videoCenterX, value.Constrain(0f, 1f), ref previous, true))
            {
                return;
            }

            OnVideoCenterChanged(VideoCenterX, VideoCenterY);
            OnPropertyChanged(nameof(VideoCenterX));
        }
    }

    public float VideoCenterY
    {
        get => _videoCenterY;
        set
        {
            float previous = default;
            if (!Notifier.SetProperty(ref _videoCenterY, value.Constrain(0f, 1f), ref previous, true))
            {
                return;
            }

            OnVideoCenterChanged(VideoCenterX, VideoCenterY);
            // VideoCenterYInverse is derived from Y, so it is announced together with Y.
            OnPropertyChanged(nameof(VideoCenterYInverse));
            OnPropertyChanged(nameof(VideoCenterY));
        }
    }

    /// <summary>
    /// The Y centre measured from the other edge: a Y of 0.25 reads as 0.75, and writing 0.75
    /// stores a Y of 0.25.
    /// </summary>
    public float VideoCenterYInverse
    {
        get => 1f - VideoCenterY;
        set => VideoCenterY = 1f - value;
    }

    /// <summary>
    /// Joins the designation part and the settings part with '#'. A change in the designation's
    /// content, or in the designation or transcript-text settings, gives a different string and so
    /// a recompose.
    /// </summary>
    internal static string ComputeSceneSignature(
        Designation designation,
        Settings.DesignationSettings designations,
        Settings.ScrollingTextSettings transcriptText,
        IFileManager? fileManager = null) =>
        DesignationSceneSignature.Compute(designation, fileManager) + "#"
        + DesignationSceneSignature.ComputeSettings(designations, transcriptText);

    /// <summary>
    /// Uses the current app settings and file manager, so the result matches what a compose made
    /// right now would show.
    /// </summary>
    private string ComputeSceneSignature(Designation designation) =>
        ComputeSceneSignature(
            designation,
            OblaRoContext.AppSettings.Designations,
            OblaRoContext.AppSettings.Presentation.TranscriptTextSettings,
            OblaRoContext.FileManager);

    /// <summary>
    /// Designation or transcript-text presentation settings feed the signature, so a change may
    /// need a recompose.
    /// </summary>
    private void Settings_PresentationSettingsChanged(object? sender, EventArgs e)
    {
        TaskExtensions.HandleFaulted(RecomposeSceneIfChanged_Obsidian());
    }

    /// <summary>
    /// Recomposes the scene when the designation changed since the last compose.
    /// Guarded so a rapid edit sequence runs one compose at a time; a request made
    /// while a compose is running is picked up by the running loop afterwards.
    /// </summary>
    private async Task RecomposeSceneIfChanged_Obsidian()
    {
        // Without the feature flag there is no composed scene to refresh.
        if (!Globals.HasFeature_Obsidian)
        {
            return;
        }

        using (TimedLocker.Lock(SyncLock))
        {
            // The request is recorded before the busy check, so a loop that is already running
            // sees it and runs once more.
            _recomposeRequested = true;
            if (_isRecomposing)
            {
                return;
            }

            _isRecomposing = true;
        }

        try
        {
            // Repeats until a pass finds no new request. Each pass compares signatures, so a pass
            // with nothing changed costs one signature computation.
            while (true)
            {
                using (TimedLocker.Lock(SyncLock))
                {
                    if (!_recomposeRequested)
                    {
                        break;
                    }
                    _recomposeRequested = false;
                }
                await RecomposeSceneIfChangedOnce_Obsidian();
            }
        }
        finally
        {
            // Cleared even when a pass throws, so later requests can start a new loop.
            using (TimedLocker.Lock(SyncLock))
            {
                _isRecomposing = false;
            }
        }
    }

    /// <summary>
    /// One recompose pass: reload the designation's children if needed, compare signatures, and
    /// either attach a new composition in place or reload the whole record set.
    /// </summary>
    private async Task RecomposeSceneIfChangedOnce_Obsidian()
    {
        var active = ActiveRecordSet;
        // A null signature means no composition is attached (nothing loaded yet, detached or
        // hidden), so there is nothing to refresh.
        if (active.IsEmpty || _composedSceneSignature == null)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            var designation = active.Designation;
            // Links are children of the designation and take part in the signature, so they must
            // be loaded first.
            if (!designation.HasLoadedChildren)
            {
                await caseContext.Repository.Read(
                    r => designation.LoadChildren(r));
            }

            var signature = ComputeSceneSignature(designation);
            // Same signature, same scene: nothing to do.
            if (signature == _composedSceneSignature)
            {
                return;
            }

            var composition = await ContentHost.Composer.Compose(
                active.Scene,
                caseContext.Repository,
                EditorSceneContext);

            // Attach directly when the new composition has the same clock driver
            // as the loaded one.
            using (TimedLocker.Lock(SyncLock))
            {
                // Lost a race to a reload from an edit queued while this ran.
                if (_contentUpdateCount > 0 || !ActiveRecordSet.IsEquivalent(active) ||
                    _composedSceneSignature == null)
                {
                    return;
                }

                // With the same clock driver the playback clocks carry over. The current zoom is
                // applied to the new composition so the view does not jump, and it is attached
                // directly.
                if (ContentHost.State.Composition.MediaClockDriver == composition.MediaClockDriver)
                {
                    var timelineConfig = DesignationVideoZoom.ComputeBounds(VideoZoom, VideoCenterX, VideoCenterY);
                    if (DesignationVideoZoom.TryApplyZoom(
                            ContentHost.Composer,
                            composition,
                            timelineConfig,
                            out var zoomedComposition))
                    {
                        composition = zoomedComposition;
                    }

                    _composedSceneSignature = signature;
                    ContentHost.Attach(composition);
                    return;
                }
            }

            // Otherwise reload the record set and return to the same position.
            var position = TimelineModel.Position;
            // A different clock driver cannot be swapped in place, so the record set is reloaded
            // with force and the old position is sought both now and again when the new content is
            // ready.
            if (await TrySetActive(active, true) &&
                ActiveRecordSet.IsEquivalent(active))
            {
                SeekAgainWhenContentReady(ContentHost.State.Composition, position);
                ObsidianPlayback.Seek(this, position);
            }
        }
    }

    /// <summary>
    /// Records a seek target for the given composition's clock driver. OnCompositionStateChanged
    /// performs it once that content is ready, and OnTimelinePositionChanged repeats it if the
    /// position drifts.
    /// </summary>
    private void SeekAgainWhenContentReady(Composition composition, TimeSpan position)
    {
        _pendingLoadSeek = (composition.MediaClockDriver, position);
    }

    /// <summary>
    /// Completes a pending load seek once the host reports ready content for the same clock driver.
    /// </summary>
    protected override void OnCompositionStateChanged()
    {
        base.OnCompositionStateChanged();

        if (_pendingLoadSeek is not { } sought)
        {
            return;
        }

        var state = ContentHost.State;
        // Content not ready yet, or from another clock driver: the seek stays pending.
        if (!state.ContentReady || state.Composition.MediaClockDriver != sought.MediaClockDriver)
        {
            return;
        }

        // Cleared before seeking, so the repeat happens only once.
        _pendingLoadSeek = null;
        ObsidianPlayback.Seek(this, sought.Position);
    }

    /// <summary>
    /// Copies the designation's attributes into the editor's state and rebuilds the scrolling text
    /// at the designation's start.
    /// </summary>
    private void OnActiveDesignationChanged()
    {
        var active = ActiveRecordSet;
        if (active.IsEmpty)
        {
            return;
        }

        var selected = active.Designation;
        // With no attributes the video counts as visible and scrolling text as off.
        IsDesignationVideoVisible = selected.Attributes?.HideVideo != true;
        IsScrollingTextEnabled = selected.Attributes?.ScrollText == true;

        // Selects the option matching the designation's highlighter, or none if no option matches.
        SelectedHighlighter = Highlighters.ReadOnly.FirstOrDefault(
            h => h.Value?.Id == selected.Limit?.HighlighterId);

        // The segment's start is the offset RebuildScrollingText adds to segment-relative times;
        // with no segment limit it is zero.
        var sceneOrigin = selected.Parent?.Limit?.StartTime ?? TimeSpan.Zero;
        TaskExtensions.HandleFaulted(
            RebuildScrollingText(selected.TimeRange.Begin, sceneOrigin, forceReloadLines: true));
    }

    /// <summary>
    /// Rebuilds the link rows after the designation's children change, keeping the selection by
    /// AutoId and moving it to a newly added link of this designation.
    /// </summary>
    private async Task OnActiveLinksChanged(ICollectionChanges changes)
    {
        var active = ActiveRecordSet;
        if (active.IsEmpty)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            int? selectedLinkId = SelectedLink?.Item.AutoId;
            var links = await caseContext.Repository.Read(
                r => active.Designation.GetChildren(r));
            var rows = links.SelectToReadOnly(CreateLinkRow);
            // Only an added link whose parent is the active designation counts as new.
            var newLink = changes.Added.OfType<Link>().FirstOrDefault(
                a => active.Designation.IsEquivalent(a.Parent));
            SelectedLink = null;

            using (Links.BeginNotifySuspensionScope(false))
            {
                // A newly added link becomes the selection.
                selectedLinkId = newLink?.AutoId ?? selectedLinkId;

                // Replaces all rows at once while notifications are suspended.
                Links.SetItems(rows);

                // If the previous selection is gone, it is cleared without tuning. If it survived,
                // the setter re-selects it, which can start tuning it.
                var selectedLink = Links.FirstOrDefault(l => l.Item.AutoId == selectedLinkId);
                if (selectedLink != null)
                {
                    SelectedLink = selectedLink;
                }
                else
                {
                    // set without TuneLink, to avoid rebuilding
                    SetSelectedLinkCore(null);
                }

                RefreshLinkTuningFlags();
            }

            // A new link is loaded as the active link, which starts tuning it. With no new link,
            // the call returns false without doing anything.
            await TrySetActive(newLink);
            // Adding or removing links changes the scene signature, so the scene may need
            // recomposing.
            await RecomposeSceneIfChanged_Obsidian();
        }
    }

    public Task HideDesignationVideo()
    {
        return SetDesignationVideoVisible(false);
    }

    public Task ShowDesignationVideo()
    {
        return SetDesignationVideoVisible(true);
    }

    public async Task SetDesignationVideoVisible(bool visible)
    {
        // An empty array when nothing is loaded, which ends the call.
        var designation = ActiveRecordSet.Designation.AsReadOnlyArrayOfWhereNotNull();
        if (designation.Count == 0)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        using (var repo = await caseContext.Repository.OpenReadWrite())
        {
            await TranscriptToolkit.SetDesignationVideoVisible(designation, visible, repo);
            await repo.CommitChanges();
            // Updated only after the change is committed.
            IsDesignationVideoVisible = visible;
        }
    }

    /// <summary>
    /// Loads the empty record set. If the last request was already empty, TrySetActive skips it.
    /// </summary>
    public Task ClearContent()
    {
        return TrySetActive(DesignationRecordSet.Empty);
    }

    /// <summary>
    /// Starts link tuning for the selected link after a load. Already in link mode, it just moves
    /// to the link's start; otherwise switching the mode runs the mode-change handlers.
    /// </summary>
    private async Task SetLinkTuningActive()
    {
        var link = SelectedLink?.Item;
        if (link == null)
        {
            return;
        }

        // TuningModel_ModeChanging moves to the saved link time when the mode switches, so the
        // position is only set by hand when no switch happens.
        if (TuningModel.IsTuningLinkStart)
        {
            TimelineModel.Position = link.StartTime;
        }
        else
        {
            await TuningModel.TrySetMode(TuningMode.Link);
        }

        TaskExtensions.HandleFaulted(
            ViewModelContext.AppMessenger.SendAsync(
                new ShowInMediaBarMessage(link, ActiveRecordSet.Scene)));
    }

    /// <summary>
    /// Move the link tuning indicator onto the link row being tuned.
    /// </summary>
    public async Task TuneLink(ILinkViewModel link)
    {
        var item = link.Item;
        if (item == null)
        {
            return;
        }

        try
        {
            // A link other than the loaded one, or no link in the tuning model, needs a load.
            // TrySetActiveInternal then selects the link and starts tuning it.
            if (!item.IsEquivalent(ActiveRecordSet.Link) || !TuningModel.HasLink)
            {
                // A different link - load it, which also starts tuning it.
                SetSelectedLinkCore(link);
                await TrySetActive(item);
                return;
            }

            // Link tuning can be off, for example when the segment has no media.
            if (!TuningModel.CanTuneLink)
            {
                return;
            }

            SetSelectedLinkCore(link);
            if (TuningModel.IsTuningLinkStart)
            {
                TimelineModel.Position = item.StartTime;
            }
            else if (!await TuningModel.TrySetMode(TuningMode.Link))
            {
                SetSelectedLinkCore(null);
                return;
            }

            TaskExtensions.HandleFaulted(
                ViewModelContext.AppMessenger.SendAsync(
                    new ShowInMediaBarMessage(item, ActiveRecordSet.Scene)));
        }
        finally
        {
            // Runs on every exit, so the rows' tuning flags always match the tuning model.
            RefreshLinkTuningFlags();
        }
    }

    /// <summary>
    /// Indicate that a link used to be being tuned - and is no longer.
    /// </summary>
    public Task ResetLinkTuning(ILinkViewModel link)
    {
        // Only the link currently being tuned can end link tuning; for any other row only the
        // flags are refreshed.
        if (TuningModel.IsTuningLinkStart &&
            link.Item?.IsEquivalent(TuningModel.Link) == true)
        {
            TuningModel.IsTuningLinkStart = false;
        }

        RefreshLinkTuningFlags();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Marks exactly the rows whose link matches TuningModel.Link while a link start is being
    /// tuned; in any other mode every row is cleared.
    /// </summary>
    private void RefreshLinkTuningFlags()
    {
        var tunedLink = TuningModel.IsTuningLinkStart ? TuningModel.Link : null;

        foreach (var link in Links.ReadOnly)
        {
            link.SetIsTuning(tunedLink != null &&
                link.Item?.IsEquivalent(tunedLink) == true);
        }
    }

    /// <summary>
    /// Each row calls back into this view model as its tuning host for TuneLink, ResetLinkTuning
    /// and DeleteLink.
    /// </summary>
    private LinkViewModel CreateLinkRow(Link link)
    {
        return new LinkViewModel(ViewModelContext, _pageLinePromptFactory)
        {
            Item = link,
            TuningHost = this,
        };
    }

    /// <summary>
    /// The clock the link delete gate reads.
    /// </summary>
    private static TimeSpan LinkDeleteClock =>
        TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>
    /// Deletes the link through the shared delete command, removes its row when the delete
    /// completes, and moves the editor off the link if it was showing it.
    /// </summary>
    public async Task DeleteLink(ILinkViewModel link)
    {
        if (link.Item is not { } item)
        {
            return;
        }

        // Used only for the log messages below.
        var label = $"link {item.AutoId} ({item.GetLabel(null)})";
        if (item.IsDeleted)
        {
            Log.Info($"Designation editor: ignored a delete press on {label}: it is already deleted.");
            return;
        }

        // Ordinary serial use proceeds; a press while a delete is running,
        // or right after the rows moved, is ignored.
        if (!_linkDeleteGate.TryBegin(LinkDeleteClock, out var refusal))
        {
            // Two kinds of refusal: a delete already running, or rows that moved within the gate's
            // settle time.
            var reason = refusal == LinkDeleteRefusal.DeleteInFlight
                ? "an earlier delete is still running"
                : $"the rows moved less than " +
                    $"{LinkDeleteGate.SettleTime.TotalMilliseconds:N0} ms ago";
            Log.Info($"Designation editor: ignored a delete press on {label}: {reason}.");
            return;
        }

        // Captured before the delete.
        var shownScene = FindSceneShowingLink(item);
        var removed = false;
        try
        {
            Log.Info($"Designation editor: deleting {label}, one of {Links.Count} link rows.");
            var result = await Commands.DeleteRecords.Execute(
                LinkViewModel.CreateGridDeleteParameter(item));
            // An incomplete result leaves the rows untouched.
            removed = result.IsCompleted;
            if (removed)
            {
                // Leave the editor as the delete leaves the data, so the
                // delete reads as immediate.
                Links.RemoveAll(l => l.Item?.AutoId == item.AutoId);
            }

            Log.Info($"Designation editor: {(removed ? "deleted" : "did not delete")} {label}; {Links.Count} link rows remain.");
        }
        finally
        {
            // Closed on every path, including a failing command, so later deletes are not blocked
            // for good.
            _linkDeleteGate.End();
        }

        if (removed)
        {
            // Looks the scene up again after the delete. If the delete's events already moved the
            // editor off the link, no scene matches and nothing is loaded.
            await LeaveDeletedLink(item);

            // Only a scene that was showing the deleted link needs redrawing.
            if (shownScene != null)
            {
                TaskExtensions.HandleFaulted(
                    ViewModelContext.AppMessenger.SendAsync(
                        new ShowInMediaBarMessage(shownScene)));
            }
        }
    }

    /// <summary>
    /// Move the editor off a deleted link, to its designation.
    /// </summary>
    private async Task LeaveDeletedLink(Link deleted)
    {
        var scene = FindSceneShowingLink(deleted);
        if (scene != null)
        {
            // A forced load of the scene with no link, so the editor returns to clip tuning of the
            // same designation.
            await TrySetActive(new DesignationRecordSet(scene, null), true);
        }
    }

    /// <summary>
    /// The scene of the last requested or the active record set whose link
    /// matches the given link, or null.
    /// </summary>
    private ISceneRecord? FindSceneShowingLink(Link link)
    {
        // Both record sets are written under SyncLock, so they are read together under it. The
        // last request is checked first, since it may not be loaded yet.
        using (TimedLocker.Lock(SyncLock))
        {
            var lastSet = _lastTrySetActive;
            var set = ActiveRecordSet;
            return link.IsEquivalent(lastSet.Link) ? lastSet.Scene
                : link.IsEquivalent(set.Link) ? set.Scene
                : null;
        }
    }

    private void Links_ItemsChanged(object? sender, EventArgs e)
    {
        // A row without an item counts as id 0.
        var ids = Links.ReadOnly
            .Select(l => l.Item?.AutoId ?? 0)
            .ToArray();

        bool moved;
        lock (_linkRowsSync)
        {
            // Any change in count, order or ids counts as a move: [5, 7, 9] becoming [5, 9] after
            // a delete is a move, while rebuilding the same [5, 7, 9] is not.
            moved = !((ReadOnlySpan<int>)ids).SequenceEqual(_linkRowIds);
            _linkRowIds = ids;
        }

        if (moved)
        {
            _linkDeleteGate.RowsMoved(LinkDeleteClock);
        }
    }

    public Task BeginHoldToPlay()
    {
        // A running tune preview is cancelled first so the monitor does not clamp or stop this
        // playback.
        if (Globals.HasFeature_Obsidian)
        {
            _tuneMonitor.CancelPreview();
            ObsidianPlayback.Play(this);
            return Task.CompletedTask;
        }

        // The cue range is reset so playback is not held inside a tuning range.
        Content.Timeline.ResetCueRange();
        return Content.Timeline.Play();
    }

    public Task EndHoldToPlay()
    {
        if (Globals.HasFeature_Obsidian)
        {
            ObsidianPlayback.Pause(this);
            return Task.CompletedTask;
        }

        return Content.Timeline.Pause();
    }

    /// <summary>
    /// Plays the designation from its start to its stop, returning to the
    /// tuned position afterwards; pauses if already playing.
    /// </summary>
    public void PlayDesignation()
    {
        // Playing from clip start to clip stop needs both times and an origin; the origin is the
        // point that Play and the tune monitor are given for the preview.
        var timeline = TimelineModel.Timeline;
        var start = TuningModel.ClipStartTime;
        var stop = TuningModel.ClipStopTime;
        var origin = TuningModel.LinkStartTime;
        // In link mode the origin stays at the link start; in start or stop mode it is the tuned
        // clip time.
        switch (TuningModel.Mode)
        {
            case TuningMode.Start:
                origin = start;
                break;
            case TuningMode.Stop:
                origin = stop;
                break;
        }

        if (Globals.HasFeature_Obsidian)
        {
            if (!ObsidianPlayback.HasMedia(this) || start == null || stop == null || origin == null)
            {
                return;
            }

            // A second press while playing pauses and cancels the preview.
            if (IsPlaybackRunning)
            {
                _tuneMonitor.CancelPreview();
                ObsidianPlayback.Pause(this);
                return;
            }

            // The monitor watches the position for the range and origin. Seeking to the start
            // before playing makes the preview begin there.
            _tuneMonitor.BeginPreview(new TimeRange(start.Value, stop.Value), origin.Value);
            ObsidianPlayback.Seek(this, start.Value);
            ObsidianPlayback.Play(this);
            return;
        }

        // A playing timeline can't play (CanPlay is off while it plays), so it is let through to be paused.
        if (!timeline.IsPlaying && (!timeline.CanPlay || start == null || stop == null || origin == null))
        {
            return;
        }

        if (timeline.IsPlaying)
        {
            TaskExtensions.HandleFaulted(timeline.Pause());
            return;
        }

        // The current cue range is handed back to Play along with the preview bounds.
        var cueRange = timeline.CueRange;
        TaskExtensions.HandleFaulted(timeline.Play(start.Value, stop.Value, origin.Value, origin.Value, cueRange));
    }

    /// <summary>
    /// Plays a short preview around the current tune position; pauses if already playing.
    /// </summary>
    public async Task PlayTunePosition()
    {
        // Needs a tunable clip and loaded media. A press while playing pauses instead.
        if (Globals.HasFeature_Obsidian)
        {
            if (!TuningModel.CanTuneClip || !ObsidianPlayback.HasMedia(this))
            {
                return;
            }

            if (IsPlaybackRunning)
            {
                _tuneMonitor.CancelPreview();
                ObsidianPlayback.Pause(this);
                return;
            }

            // The range depends on the tuning mode. In modes without a preview range nothing
            // plays.
            if (!TryGetPreviewCueRange(TimelineModel.Position, out var previewRange, out var previewOrigin))
            {
                return;
            }

            _tuneMonitor.BeginPreview(previewRange, previewOrigin);
            ObsidianPlayback.Seek(this, previewRange.Begin);
            ObsidianPlayback.Play(this);
            return;
        }

        var timeline = TimelineModel.Timeline;
        if (!TuningModel.CanTuneClip || !timeline.CanPlay)
        {
            return;
        }

        if (timeline.IsPlaying)
        {
            await timeline.Pause();
            return;
        }

        if (!TryGetPreviewCueRange(timeline.Position, out var range, out var origin))
        {
            return;
        }

        var cueRange = timeline.CueRange;
        await timeline.Play(range.Begin, range.End, origin, origin, cueRange);
    }

    /// <summary>
    /// Plays the first preroll of the designation: with a start of 12 s and a preroll of 3 s it
    /// plays 12–15 s.
    /// </summary>
    public Task PreviewDesignationStart()
    {
        if (TuningModel.ClipStartTime is not { } start)
        {
            return Task.CompletedTask;
        }

        var preroll = OblaRoContext.AppSettings.Designations.TuningPrerollTime;
        return PreviewWindow(new TimeRange(start, start + preroll));
    }

    /// <summary>
    /// Plays the last preroll, but not before the start: stop 20 s, preroll 3 s, start 18 s gives
    /// 18–20 s instead of 17–20 s.
    /// </summary>
    public Task PreviewDesignationStop()
    {
        if (TuningModel.ClipStopTime is not { } stop)
        {
            return Task.CompletedTask;
        }

        var preroll = OblaRoContext.AppSettings.Designations.TuningPrerollTime;
        var begin = stop - preroll;
        if (TuningModel.ClipStartTime is { } start && begin < start)
        {
            begin = start;
        }

        return PreviewWindow(new TimeRange(begin, stop));
    }

    /// <summary>
    /// Plays a fixed window once; a press while playing pauses instead.
    /// </summary>
    private async Task PreviewWindow(TimeRange window)
    {
        if (window.IsEmpty)
        {
            return;
        }

        // The position before the preview is passed as its origin to the monitor or to Play.
        var origin = TimelineModel.Position;
        if (Globals.HasFeature_Obsidian)
        {
            if (!TuningModel.CanTuneClip || !ObsidianPlayback.HasMedia(this))
            {
                return;
            }

            if (IsPlaybackRunning)
            {
                _tuneMonitor.CancelPreview();
                ObsidianPlayback.Pause(this);
                return;
            }

            _tuneMonitor.BeginPreview(window, origin);
            ObsidianPlayback.Seek(this, window.Begin);
            ObsidianPlayback.Play(this);
            return;
        }

        var timeline = TimelineModel.Timeline;
        // A playing timeline cannot play, so it is let through here to be paused.
        if (!TuningModel.CanTuneClip || (!timeline.CanPlay && !timeline.IsPlaying))
        {
            return;
        }

        if (timeline.IsPlaying)
        {
            await timeline.Pause();
            return;
        }

        await timeline.Play(window.Begin, window.End, origin, origin, timeline.CueRange);
    }

    /// <summary>
    /// The preview range for the current tuning mode: after a start position,
    /// before a stop or link position (kept within the designation for links).
    /// </summary>
    private bool TryGetPreviewCueRange(TimeSpan fromPosition, out TimeRange previewCueRange, out TimeSpan previewOrigin)
    {
        // TuningPrerollTime sets the preview length in every mode.
        var preroll = OblaRoContext.AppSettings.Designations.TuningPrerollTime;
        previewCueRange = TimeRange.Empty;
        previewOrigin = TimeSpan.Zero;

        TimeSpan begin;
        TimeSpan end;
        // Tuning the start previews what follows it: at 10 s with a 2 s preroll, 10–12 s.
        if (TuningModel.IsTuningClipStart)
        {
            begin = fromPosition;
            end = fromPosition + preroll;
        }
        else if (TuningModel.IsTuningLinkStart)
        {
            begin = fromPosition - preroll;
            end = fromPosition;
            // A missing clip bound is treated as unbounded on that side.
            var clipRange = new TimeRange(
                TuningModel.ClipStartTime ?? TimeSpan.MinValue,
                TuningModel.ClipStopTime ?? TimeSpan.MaxValue);
            begin = begin.Constrain(clipRange);
            end = end.Constrain(clipRange);
        }
        else if (TuningModel.IsTuningClipStop)
        {
            // Tuning the stop previews what precedes it, without clamping.
            begin = fromPosition - preroll;
            end = fromPosition;
        }
        else
        {
            return false;
        }

        previewOrigin = fromPosition;
        previewCueRange = new TimeRange(begin, end);
        return true;
    }

    /// <summary>
    /// Selects the previous scene in the script that holds a designation.
    /// </summary>
    public async Task<bool> SelectPreviousScene()
    {
        var active = ActiveRecordSet;
        if (active.IsEmpty)
        {
            return false;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return false;
        }

        using (caseContext)
        {
            // The scene's position among the script's children, moved one step back.
            var index = await caseContext.Repository.Read(r => active.Scene.GetChildIndex(r)) - 1;
            if (index < 0)
            {
                return false;
            }

            // Walks back over children that are not scenes, stopping at index 0.
            while (active.Script.Children[index] is not ISceneRecord && index > 0)
            {
                index--;
            }

            var scene = active.Script.Children[index] as ISceneRecord;
            // Only the nearest scene is considered. If it has no designation, or index 0 is not a
            // scene at all, the move fails instead of searching further.
            if (scene?.Attachment is not Designation)
            {
                return false;
            }

            if (!await TrySetActive(new DesignationRecordSet(scene)))
            {
                return false;
            }

            TaskExtensions.HandleFaulted(
                ViewModelContext.AppMessenger.SendAsync(new ShowInMediaBarMessage(scene)));
            return true;
        }
    }

    public async Task<bool> SelectNextScene()
    {
        var active = ActiveRecordSet;
        if (active.IsEmpty)
        {
            return false;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return false;
        }

        using (caseContext)
        {
            // The scene's position among the script's children, moved one step forward.
            var index = await caseContext.Repository.Read(r => active.Scene.GetChildIndex(r)) + 1;
            if (index >= active.Script.ChildCount)
            {
                return false;
            }

            // Walks forward over children that are not scenes, stopping at the last child; the
            // designation check below applies to the child it stops on.
            while (active.Script.Children[index] is not ISceneRecord && index < active.Script.ChildCount - 1)
            {
                index++;
            }

            var scene = active.Script.Children[index] as ISceneRecord;
            if (scene?.Attachment is not Designation)
            {
                return false;
            }

            if (!await TrySetActive(new DesignationRecordSet(scene)))
            {
                return false;
            }

            TaskExtensions.HandleFaulted(
                ViewModelContext.AppMessenger.SendAsync(new ShowInMediaBarMessage(scene)));
            return true;
        }
    }

    public void EnableScrollingText()
    {
        IsScrollingTextEnabled = true;
    }

    public void DisableScrollingText()
    {
        IsScrollingTextEnabled = false;
    }

    public Task EditStartPageLine() => EditPageLine(isStart: true);

    public Task EditStopPageLine() => EditPageLine(isStart: false);

    /// <summary>
    /// Edits one end of the designation - its start or stop page/line. Only the
    /// requested end is changed; the other end comes from the current range.
    /// </summary>
    private async Task EditPageLine(bool isStart)
    {
        var active = ActiveRecordSet;
        var designation = active.Designation;
        var limit = designation?.Limit;
        var segment = designation?.Parent;
        var deposition = segment?.Parent;
        // Needs the full chain: the designation, its limit, its segment and the segment's
        // deposition.
        if (designation == null || limit == null || segment == null || deposition == null)
        {
            return;
        }

        if (!deposition.TryGetTranscriptLines(out var lines) || lines.Count == 0)
        {
            return;
        }

        var current = limit.PageLineRange;
        if (current.IsEmpty)
        {
            return;
        }

        // The segment's own page/line range bounds the edit when it is known.
        var segmentRange = segment.Limit?.PageLineRange ?? PageLineRange.Empty;
        if (segmentRange.IsEmpty)
        {
            // If the scope isn't known, default to the whole transcript.
            segmentRange = new PageLineRange(lines[0].PageLine, lines[^1].PageLine);
        }

        // The allowed range for the moved end, derived from the segment range and the current
        // designation range.
        var bounds = isStart
            ? DesignationPageLineBounds.ForStart(segmentRange, current)
            : DesignationPageLineBounds.ForStop(segmentRange, current);

        var prompt = _pageLinePromptFactory();
        prompt.DisplayName = isStart ? "Edit Start Page/Line" : "Edit Stop Page/Line";
        prompt.Prompt = isStart
            ? "Enter the page and line where the designation starts:"
            : "Enter the page and line where the designation stops:";
        prompt.Minimum = bounds.Begin;
        prompt.Maximum = bounds.End;
        prompt.LinesPerPage = deposition.Transcript?.LinesPerPage ?? 0;
        // The prompt opens on the end being edited.
        prompt.PageLineValue = isStart ? current.Begin : current.End;

        if (await prompt.ShowDialog() != DialogResult.Yes)
        {
            return;
        }

        var chosen = prompt.PageLineValue;
        // The dialog's limits are checked again here, so a value outside the bounds is dropped.
        if (chosen.IsEmpty || !bounds.Contains(chosen))
        {
            return;
        }

        // Only one end moves: editing the start of 12:1–15:20 to 13:5 gives 13:5–15:20.
        var newRange = isStart
            ? new PageLineRange(chosen, current.End)
            : new PageLineRange(current.Begin, chosen);
        if (newRange == current)
        {
            return;
        }

        // Only accept a line that actually occurs in the transcript -
        // a number in range may still have no line recorded at it.
        if (lines.FindLineIndex(chosen) < 0)
        {
            var message = $"Page/line {chosen.PageLineText} is not in the transcript.";
            await NavigationService.ShowWarningDialog(
                message,
                isStart ? "Invalid Start Page/Line" : "Invalid Stop Page/Line");
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            // Writes the new range through the transcript toolkit in one write context.
            await caseContext.Repository.Write(w =>
                TranscriptToolkit.UpdateDesignation(designation, newRange, w));
        }
    }

    public async Task EditText()
    {
        // This is for editing the actual line text in a designation.
        var active = ActiveRecordSet;
        if (active.IsEmpty)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            // The dialog edits the designation's line text directly; afterwards the scrolling text
            // is rebuilt with force so the shown copies pick up the edits.
            var model = _editTextFactory(caseContext);
            model.Designation = active.Designation;
            if (await model.ShowDialog() != DialogResult.Yes)
            {
                return;
            }

            await RebuildScrollingTextFromTimeline(true);
        }
    }

    /// <summary>
    /// Saves edits made to the scrolling text lines as edited lines of the designation.
    /// </summary>
    public async Task SaveText()
    {
        var active = ActiveRecordSet;
        if (active.IsEmpty)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            // The deposition's transcript is the reference the edits are compared against.
            if (!active.Deposition.TryGetTranscriptLines(out var curLines))
            {
                return;
            }

            var lines = DesignationLines.ReadOnly;
            // Existing edits are kept, so lines not shown in the scrolling text keep theirs.
            var editedLines = new List<TranscriptLine>();
            if (active.Designation.Attributes?.EditedLines is { } existing)
            {
                editedLines.AddRange(existing);
            }

            // If we add an existing edit, we should remove the old one.
            foreach (var line in lines)
            {
                var newLine = line.Item;
                var actualIndex = curLines.FindLineIndex(newLine.PageLine);
                if (actualIndex >= 0)
                {
                    editedLines.RemoveAll(e => e.PageLine == newLine.PageLine);
                    var oldLine = curLines[actualIndex];
                    if (oldLine.Text != newLine.Text)
                    {
                        editedLines.Add(new TranscriptLine()
                        {
                            PageLine = newLine.PageLine,
                            Prefix = newLine.Prefix?.Trim() ?? string.Empty,
                            Text = newLine.Text?.Trim() ?? string.Empty,
                            IsEdited = true
                        });
                    }
                }
            }

            // Edits are kept in page/line order.
            editedLines.Sort((x, y) => x.PageLine.PgLn.CompareTo(y.PageLine.PgLn));
            active.Designation.GetAttributes().EditedLines = editedLines;
            await caseContext.Repository.Write(w => w.Save(active.Designation));
        }
    }

    /// <summary>
    /// Saves the tune position for the current tuning mode.
    /// </summary>
    public async Task<bool?> SaveTunePosition()
    {
        var active = ActiveRecordSet;
        if (active.Script == null || active.Designation == null)
        {
            return null;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return null;
        }

        using (caseContext)
        {
            bool saved;
            if (TuningModel.IsTuningClipStart)
            {
                saved = await SaveTunedClipStartPosition(active.Designation, active.Script, caseContext);
            }
            else if (TuningModel.IsTuningClipStop)
            {
                saved = await SaveTunedClipStopPosition(active.Designation, active.Script, caseContext);
            }
            else if (TuningModel.IsTuningLinkStart)
            {
                if (SelectedLink?.Item is not { } link)
                {
                    return null;
                }

                saved = await SaveTunedLinkPosition(link, active.Script, caseContext);
            }
            else
            {
                return false;
            }

            if (saved)
            {
                // The flag is cleared only after a save that succeeded.
                IsTunePositionUnsaved = false;
            }

            return saved;
        }
    }

    public async Task SaveZoom()
    {
        var active = ActiveRecordSet;
        if (active.Script == null || active.Designation is not { } designation)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            // A zoom above 1 is written as a treatment file at the designation's file path; a zoom
            // of 1 deletes that file so the saved zoom is removed.
            if (VideoZoom > 1)
            {
                TreatmentDto dto;
                var path = designation.GetAbsoluteFilePath();

                if (Globals.HasFeature_Obsidian)
                {
                    // Build the geometry from the designation's own segment and scene.
                    var set = new MediaRecordSet(
                        active.Segment,
                        active.Scene,
                        active.Segment,
                        active.Scene);

                    dto = DesignationVideoZoom.CreateZoomTreatmentDto(
                        designation,
                        set,
                        VideoZoom,
                        VideoCenterX,
                        VideoCenterY);
                }
                else
                {
                    // Without the flag it comes from the first audiovisual drawing shown.
                    var drawing = Content.DescendantMediaDrawings.OfType<AudiovisualDrawing>().FirstOrDefault();
                    dto = new TreatmentDto(designation, drawing);
                }

                OblaRoContext.FileManager.EnsureFolder(Path.GetDirectoryName(path));
                // The folder is created first, and the write is retried when it fails.
                await TaskHelper.InvokeWithRetries(() => XmlUtil.Save(dto, path, OblaRoContext.FileManager));
            }
            else
            {
                var path = designation.GetAbsoluteFilePath();
                await ViewModelContext.FileManager.DeleteWithRetries(path);
            }

            // Save the designation to update its date since the item changed.
            await caseContext.Repository.Write(w => w.Save(designation));
            OblaRoContext.AppMessenger.Notify(
                $"Saved zoom for '{active.Scene?.GetLabel()}'");
        }
    }

    /// <summary>
    /// Adds a link 100 ms after the last one (or after the record's start when there are none), on
    /// the last link's page/line, with its hide-text and hide-video settings.
    /// </summary>
    public async Task<Link?> AddLink()
    {
        var active = ActiveRecordSet;
        if (active.IsEmpty)
        {
            return null;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return null;
        }

        using (caseContext)
        {
            var lastLink = Links.LastOrDefault()?.Item;
            var time = (lastLink?.StartTime ?? active.StartTime) + TimeSpan.FromMilliseconds(100);
            var pageLine = lastLink?.PageLine ?? active.Designation.Limit.FirstPageLine;
            var hideText = lastLink?.Attributes?.HideText == true;
            var hideVideo = lastLink?.Attributes?.HideVideo == true;
            var splitScreen = OblaRoContext.AppSettings.Designations.IsLinkDefaultSplitScreen;

            var linkPadding = OblaRoContext.AppSettings.Designations.LinkPadding;
            // The time is held at least LinkPadding inside the designation. With a range of 10–40
            // s and 0.5 s padding, a last link at 39.8 s gives 39.9 s, which becomes 39.5 s.
            if (time < active.Designation.TimeRange.Begin + linkPadding)
            {
                time = active.Designation.TimeRange.Begin + linkPadding;
            }
            else if (time > active.Designation.TimeRange.End - linkPadding)
            {
                time = active.Designation.TimeRange.End - linkPadding;
            }

            var lines = active.Designation.GetDesignationLines();
            var index = lines.FindLineIndex(pageLine);
            // A page/line that is not found (a negative index) falls back to the first designation
            // line.
            if (index <= 0)
            {
                index = 0;
            }

            var line = lines[index];
            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                var link = await TranscriptToolkit.InsertLink(
                    active.Designation,
                    line,
                    null,
                    false,
                    hideText,
                    hideVideo,
                    splitScreen,
                    time,
                    repo);
                await repo.CommitChanges();

                // Stored for callers that need the link just created.
                LastAddLink = link;
                return link;
            }
        }
    }

    /// <summary>
    /// Adds a clear link, using the same time and page/line rules as AddLink.
    /// </summary>
    public async Task AddClearLink()
    {
        var active = ActiveRecordSet;
        if (active.IsEmpty)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            var lastLink = Links.LastOrDefault()?.Item;
            var pageLine = lastLink?.PageLine ?? active.Designation.Limit.FirstPageLine;
            var time = (lastLink?.StartTime ?? active.StartTime) + TimeSpan.FromMilliseconds(100);
            var linkPadding = OblaRoContext.AppSettings.Designations.LinkPadding;
            if (time < active.Designation.TimeRange.Begin + linkPadding)
            {
                time = active.Designation.TimeRange.Begin + linkPadding;
            }
            else if (time > active.Designation.TimeRange.End - linkPadding)
            {
                time = active.Designation.TimeRange.End - linkPadding;
            }

            var lines = active.Designation.GetDesignationLines();
            var index = lines.FindLineIndex(pageLine);
            if (index <= 0)
            {
                index = 0;
            }

            var line = lines[index];
            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                await TranscriptToolkit.InsertClearLink(active.Designation, line, time, repo);
                await repo.CommitChanges();
            }
        }
    }

    public async Task RemapMedia()
    {
        var active = ActiveRecordSet;
        if (active.IsEmpty)
        {
            return;
        }

        // The command works on the active segment only.
        var parameter = new RecordCommandParameter
        {
            Records = active.Segment.AsReadOnlyArrayOfWhereNotNull()
        };

        var result = await Commands.RemapMediaFiles.Execute(parameter);
        if (!result.IsCompleted)
        {
            return;
        }

        // Reload so the remapped media is shown.
        await TrySetActive(active, true);
    }

    /// <summary>
    /// Saves the tuned link position.
    /// </summary>
    protected async Task<bool> SaveTunedLinkPosition(Link link, IScriptRecord script, ICaseContext caseContext)
    {
        var tunePosition = TimelineModel.Position;
        var linkPadding = OblaRoContext.AppSettings.Designations.LinkPadding;
        // The link plus its padding on both sides must lie inside the clip. With a clip of 10–40 s
        // and 0.5 s padding, 10.2 s is refused because 9.7 s falls before the start. A missing
        // clip time makes that comparison false, so that side is not checked.
        var minimumLinkTime = tunePosition - linkPadding;
        var maximumLinkTime = tunePosition + linkPadding;
        if (minimumLinkTime < TuningModel.ClipStartTime || maximumLinkTime > TuningModel.ClipStopTime)
        {
            await NavigationService.ShowWarningDialog("The link position must fall between the designation start and stop times.", "Error");
            return false;
        }

        // The tuning model is updated before the write, so the saved position reads as tuned.
        TuningModel.LinkStartTime = tunePosition;
        TuningModel.IsLinkStartUntuned = false;

        link.TuneBegin(tunePosition);
        using (var repo = await caseContext.Repository.OpenReadWrite())
        {
            await repo.Save(link);
            // The script is saved along with the link.
            await repo.Save(script);
            await repo.CommitChanges();
        }

        Log.Info($"Saved tune position for link '{link.GetLabel()}': {tunePosition}");

        // A moved link changes the scene signature.
        await RecomposeSceneIfChanged_Obsidian();
        return true;
    }

    protected async Task<bool> SaveTunedClipStartPosition(Designation designation, IScriptRecord script, ICaseContext caseContext)
    {
        // The limit holds the times; the script is saved to refresh its last-edited time.
        var limit = designation.Limit;
        if (limit == null)
        {
            return false;
        }

        var tunePosition = TimelineModel.Position;
        var linkPadding = OblaRoContext.AppSettings.Designations.LinkPadding;

        // Children are loaded so every link time takes part in the check.
        await designation.LoadChildren(caseContext.Repository);
        var linkTimes = designation.Children.ReadOnly.SelectToReadOnly(l => l.StartTime);

        // A missing stop time makes this comparison false, so only a known stop limits the start.
        if (tunePosition > TuningModel.ClipStopTime)
        {
            await NavigationService.ShowWarningDialog(
                "The start position must fall before the designation stop time.", "Error");
            return false;
        }

        // The start must leave LinkPadding before the first link: links at 15 s and 20 s with 0.5
        // s padding allow a start up to 14.5 s. With no links the limit is TimeSpan.MaxValue less
        // the padding.
        var minClose = linkTimes.DefaultIfEmpty(TimeSpan.MaxValue).Min() - linkPadding;
        if (tunePosition > minClose)
        {
            await NavigationService.ShowWarningDialog(
                "The start position must fall on or before the first link time.", "Error");
            return false;
        }

        TuningModel.ClipStartTime = tunePosition;
        TuningModel.IsClipStartUntuned = false;

        designation.TuneBegin(tunePosition);
        // Line times are derived again from the new range before the limit is saved.
        designation.SetMaxLineTime();

        using (var repo = await caseContext.Repository.OpenReadWrite())
        {
            await repo.Save(limit);
            await repo.Save(script);
            await repo.CommitChanges();
            Log.Info(
                $"Saved start tune position for designation '{designation.GetLabel()}': {tunePosition}");
            return true;
        }
    }

    protected async Task<bool> SaveTunedClipStopPosition(Designation designation, IScriptRecord script, ICaseContext caseContext)
    {
        // The limit holds the times; the script is saved to refresh its last-edited time.
        var limit = designation.Limit;
        if (limit == null)
        {
            return false;
        }

        var tunePosition = TimelineModel.Position;
        var linkPadding = OblaRoContext.AppSettings.Designations.LinkPadding;

        // Uses the children already loaded on the designation; unlike the start case, it does not
        // load them.
        var linkTimes = designation.Children.ReadOnly.SelectToReadOnly(l => l.StartTime);

        if (tunePosition < TuningModel.ClipStartTime)
        {
            await NavigationService.ShowWarningDialog(
                "The stop position must fall after the designation start time.", "Error");
            return false;
        }

        // The stop must leave LinkPadding after the last link: links at 15 s and 20 s with 0.5 s
        // padding need a stop of at least 20.5 s. With no links the limit is TimeSpan.MinValue
        // plus the padding.
        var maxOpen = linkTimes.DefaultIfEmpty(TimeSpan.MinValue).Max() + linkPadding;
        if (tunePosition < maxOpen)
        {
            await NavigationService.ShowWarningDialog(
                "The stop position must fall on or after the last link time.", "Error");
            return false;
        }

        TuningModel.ClipStopTime = tunePosition;
        TuningModel.IsClipStopUntuned = false;

        designation.TuneEnd(tunePosition);
        designation.SetMaxLineTime();

        using (var repo = await caseContext.Repository.OpenReadWrite())
        {
            await repo.Save(limit);
            await repo.Save(script);
            await repo.CommitChanges();
            Log.Info(
                $"Saved stop tune position for designation '{designation.GetLabel()}': {tunePosition}");
            return true;
        }
    }

    /// <summary>
    /// The active range is the whole timeline; the view is 3.5 s either side of the position, so at
    /// 60 s it shows 56.5–63.5 s.
    /// </summary>
    protected override bool TryGetTimelineRanges(out TimeRange active, out TimeRange view)
    {
        var timeline = TimelineModel.Timeline;
        active = timeline.TotalRange;
        var position = timeline.Position;
        var width = TimeSpan.FromSeconds(3.5);
        var begin = position - width;
        var end = position + width;
        view = new TimeRange(begin, end);
        return true;
    }

    /// <summary>
    /// Seed the view with a ±3.5s window around the position.
    /// </summary>
    protected override TimeRange GetInitialViewRange_Obsidian(TimelineViewSeed seed)
    {
        return new TimeRange(seed.Position - TimeSpan.FromSeconds(3.5), seed.Position + TimeSpan.FromSeconds(3.5));
    }

    protected override void OnTimelinePositionChanged(TimeSpan position)
    {
        var active = ActiveRecordSet;

        if (Globals.HasFeature_Obsidian)
        {
            // A load's landing seek that the position drifted away from is repeated.
            if (_pendingLoadSeek is { } sought)
            {
                // While the position stays within LoadSeekTolerance of the target, the seek stays
                // pending for OnCompositionStateChanged. Beyond it, the seek is repeated at once
                // and nothing else runs for this tick.
                if ((position - sought.Position).Duration() > LoadSeekTolerance)
                {
                    _pendingLoadSeek = null;
                    ObsidianPlayback.Seek(this, sought.Position);
                    return;
                }
            }

            // Tune preview (see TunePreviewMonitor).
            switch (_tuneMonitor.Evaluate(position, out var snapTo, IsPlaybackRunning))
            {
                case TuneTickAction.StopPreview:
                case TuneTickAction.StopAtClampEnd:
                    ObsidianPlayback.Pause(this);
                    ObsidianPlayback.Seek(this, snapTo);
                    break;
                case TuneTickAction.ClampPosition:
                    ObsidianPlayback.Seek(this, snapTo);
                    break;
            }
        }

        base.OnTimelinePositionChanged(position);
        // Keeps IsTunePositionUnsaved in step with the moving position.
        UpdateTunePositionUnsaved(position);

        // Checks are throttled: after a check at 5.00 s, a report at 5.06 s is skipped and one at
        // 5.12 s is checked.
        var timeSincePositionChange = position.TotalSeconds - _scrollingTextRefreshLastPosition.TotalSeconds;
        if (Math.Abs(timeSincePositionChange) < _scrollingTextRefreshInterval.TotalSeconds)
        {
            return;
        }

        _scrollingTextRefreshLastPosition = position;

        // Whether the text needs moving is judged by the first shown line only.
        var line = DesignationLines.ReadOnly.FirstOrDefault()?.Item;
        var limit = active.Designation?.Limit;
        bool? isDesignationTextValid = null;

        if (limit != null && line?.IsSynced == true)
        {
            // The first and last lines may extend past the clip range.
            if (line.PageLine == limit.FirstPageLine)
            {
                isDesignationTextValid = TuningModel.ClipStartTime <= position
                    && line.VideoStopTime >= position;
            }

            // The designation's last line counts as valid from the line's video stop to the clip
            // stop. When the first and last line are the same, this test replaces the one above.
            if (line.PageLine == limit.LastPageLine)
            {
                isDesignationTextValid = line.VideoStopTime <= position
                    && TuningModel.ClipStopTime >= position;
            }
        }

        // This is the general case.
        isDesignationTextValid ??= line?.IsInRange(position, active.Segment) == true;

        if (_scrollingTextRefreshLastPosition != position)
        {
            // Position changed since we checked isDesignationTextValid above, so
            // abort the relocation to avoid thrashing.
            return;
        }

        Guard.IsNotNull(isDesignationTextValid);
        if (isDesignationTextValid == false)
        {
            TaskExtensions.HandleFaulted(RebuildScrollingTextFromTimeline());
        }
    }

    /// <summary>
    /// Handlers are attached before the base runs, and the content is then reloaded from the
    /// current selection.
    /// </summary>
    protected override void OnViewAppeared()
    {
        TranscriptToolkit.HighlightersChanged += Highlighters_ItemsChanged;
        OblaRoContext.AppSettings.Designations.PresentationSettingsChanged += Settings_PresentationSettingsChanged;
        OblaRoContext.AppSettings.Presentation.TranscriptTextSettings.PresentationSettingsChanged += Settings_PresentationSettingsChanged;
        base.OnViewAppeared();
        TaskExtensions.HandleFaulted(ReloadAll());
    }

    protected override void OnViewDisappeared()
    {
        // Under the feature flag, preview and playback stop at once. The tune-position check,
        // detaching and stopping the render loop run in the background, and clearing the signature
        // makes later recompose passes do nothing.
        if (Globals.HasFeature_Obsidian)
        {
            _tuneMonitor.CancelPreview();
            ObsidianPlayback.Pause(this);

            TranscriptToolkit.HighlightersChanged -= Highlighters_ItemsChanged;
            OblaRoContext.AppSettings.Designations.PresentationSettingsChanged -= Settings_PresentationSettingsChanged;
            OblaRoContext.AppSettings.Presentation.TranscriptTextSettings.PresentationSettingsChanged -= Settings_PresentationSettingsChanged;
            TaskExtensions.HandleFaulted(Task.Run(async () =>
            {
                await CheckAndSaveTunePosition();

                _composedSceneSignature = null;
                ContentHost.Detach();
                await ContentHost.StopRenderLoop();
            }));
            base.OnViewDisappeared();
            return;
        }

        // Without the flag, all media is paused and the tune-position check runs in the
        // background.
        TaskExtensions.HandleFaulted(
            Content.PauseAll());

        TranscriptToolkit.HighlightersChanged -= Highlighters_ItemsChanged;
        OblaRoContext.AppSettings.Designations.PresentationSettingsChanged -= Settings_PresentationSettingsChanged;
        OblaRoContext.AppSettings.Presentation.TranscriptTextSettings.PresentationSettingsChanged -= Settings_PresentationSettingsChanged;
        TaskExtensions.HandleFaulted(Task.Run(CheckAndSaveTunePosition));
        base.OnViewDisappeared();
    }

    private async Task ReloadAll()
    {
        // Empties the editor first, so a fresh selection below loads in full instead of being
        // skipped as a repeat.
        await ClearContent();

        if (!IsShown || !ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            // Cleared so RebuildHighlighterOptions picks the designation's own highlighter.
            SelectedHighlighter = null;
            Deposition? deposition = null;
            // If a deposition is still active, it is read again by primary key; if it no longer
            // exists the editor is emptied.
            if (ActiveRecordSet.Deposition is { } sourceDeposition)
            {
                deposition = (await caseContext.Repository.Read(r => r.Select<Deposition>(
                    new RecordRange(new PrimaryKeyFilter(sourceDeposition.AutoId), 1))))
                    .FirstOrDefault();
            }

            if (deposition == null)
            {
                await TrySetActive(DesignationRecordSet.Empty);
            }

            RebuildHighlighterOptions();
            // Loads whatever the media bar has selected.
            await RefreshSelection();
        }
    }

    private void RebuildHighlighterOptions()
    {
        var highlighters = TranscriptToolkit.Highlighters;
        // With no highlighters the options are left as they are.
        if (highlighters.Count == 0)
        {
            return;
        }

        // Prefers the current selection, then the designation's highlighter, else -1, which
        // matches nothing, so the first option is chosen.
        var selectedId = SelectedHighlighter?.Value.Id ?? ActiveRecordSet.Designation?.Limit.HighlighterId ?? -1;
        // Each option selects itself through SelectedHighlighter and reports itself selected when
        // it is the current value.
        var items = highlighters.SelectToReadOnly(h => RecordOption.Create(
            h,
            i => SelectedHighlighter = Highlighters.FirstOrDefault(s => s.Value == i),
            i => SelectedHighlighter?.Value == i));
        var selected = items.FirstOrDefault(h => h.Value?.Id == selectedId) ?? items.FirstOrDefault();

        // Fire property change after items update so we don't have an invalid selected item
        SelectedHighlighter = null;
        using (BeginNotifySuspensionScope(true))
        {
            Highlighters.SetItems(items);
            SelectedHighlighter = selected;
        }
    }

    /// <summary>
    /// Shows the given record, or the media bar's selection if none is given.
    /// </summary>
    private Task RefreshSelection(ICaseRecord? selected = null)
    {
        // With no record given, the media bar's first selected item is used.
        selected ??= ViewModelContext.NavigationService.MediaBar.ActiveContent?.SelectedItems.FirstOrDefault();

        // A notebook shows its attachment.
        if (selected is Notebook noteBook)
        {
            selected = noteBook.Attachment;
        }

        // Anything that is not a link, script or designation scene makes TrySetActive return
        // false, leaving the editor unchanged.
        return TrySetActive(selected);
    }

    /// <summary>
    /// The timeline position is relative to the segment, so the segment's start is passed as the
    /// offset for absolute line times.
    /// </summary>
    private Task RebuildScrollingTextFromTimeline(bool forceReloadLines = false)
    {
        var position = TimelineModel.Position;
        var offset = ActiveRecordSet.Segment?.Limit?.StartTime ?? TimeSpan.Zero;
        return RebuildScrollingText(position, offset, forceReloadLines);
    }

    /// <summary>
    /// This function updates the text area according to what line is current.
    /// </summary>
    private async Task RebuildScrollingText(TimeSpan segmentPosition, TimeSpan segmentOffset, bool forceReloadLines = false)
    {
        var active = ActiveRecordSet;
        IReadOnlyArray<ITranscriptLineViewModel> scrollingTextLines = ReadOnlyArray<ITranscriptLineViewModel>.Empty;

        // The finally block writes scrollingTextLines on every path. Early returns leave it empty
        // and clear the text; the unchanged case keeps the shown lines.
        try
        {
            if (active.IsEmpty || !ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }

            using (caseContext)
            {
                // Line lookup needs the deposition's children.
                if (active.Designation == null || active.Deposition?.HasLoadedChildren != true)
                {
                    return;
                }

                const int maxLinesToDisplay = 3;
                var lines = active.Designation.GetDesignationLines();
                var segments = await active.Deposition.GetChildren(caseContext.Repository);
                // Finds the line at the absolute time (offset plus position) across the
                // deposition's segments.
                var startIndex = lines.FindLineIndex(segmentOffset + segmentPosition, segments, false);
                if (startIndex < 0)
                {
                    // If we're past the end, we'll position it at the bottom
                    // otherwise we'll position it at the top.
                    if (lines.Count == 0)
                    {
                        return;
                    }

                    var last = lines.Last();
                    var videoEnd = last.VideoStopTime;

                    // Past the last line's video stop the window starts at the last line;
                    // otherwise, such as before the first line, at the top.
                    if (segmentPosition > videoEnd + segmentOffset)
                    {
                        startIndex = lines.Count - 1;
                    }
                    else
                    {
                        startIndex = 0;
                    }
                }

                var newLines = DesignationLines.ReadOnly;
                // If the window would start at the line already shown first, the existing lines
                // are kept and nothing is rebuilt.
                if (!forceReloadLines)
                {
                    var startPageLine = lines[startIndex].PageLine;
                    var firstExistingLine = newLines.FirstOrDefault()?.Item.PageLine;
                    if (startPageLine == firstExistingLine)
                    {
                        scrollingTextLines = newLines;
                        return;
                    }
                }

                // The window is at most three lines and ends at the last line: with 10 lines and a
                // start at index 8 it holds indexes 8 and 9.
                var maxPageLineIndex = startIndex + maxLinesToDisplay - 1;
                if (maxPageLineIndex > lines.Count - 1)
                {
                    maxPageLineIndex = lines.Count - 1;
                }

                // The lines are copied, since the originals also back the transcript.
                scrollingTextLines = lines
                         .Skip(startIndex)
                         .Take(maxPageLineIndex - startIndex + 1)
                         .Select((l, i) => TranscriptToolkit.CreateLineModel(l.Clone(true), active.Deposition, startIndex + i))
                         .ToReadOnly();
            }
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
        }
        finally
        {
            // The collection is updated through the main thread dispatcher, whatever thread the
            // rebuild ran on.
            await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(
                () => DesignationLines.SetItems(scrollingTextLines));
        }
    }

    private async Task OnSelectedHighlighterChanged()
    {
        // Zero when nothing is selected, which ends the call.
        var id = SelectedHighlighter?.Value?.Id ?? 0;
        var active = ActiveRecordSet;

        if (active.IsEmpty || id <= 0)
        {
            return;
        }

        // The designation already has this highlighter, as it does after loading.
        if (id == active.Designation.Limit.HighlighterId)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        using (var repo = await caseContext.Repository.OpenReadWrite())
        {
            await TranscriptToolkit.SetHighlighter(active.Designation.AsReadOnlyArrayOf(), id, repo);
            await repo.CommitChanges();
        }
    }

    protected async Task OnScrollingTextChanged()
    {
        var active = ActiveRecordSet;
        var isEnabled = IsScrollingTextEnabled;
        // The stored attribute; it differs from the property only after a user toggle.
        var wasEnabled = active.Designation?.Attributes?.ScrollText == true;

        if (active.IsEmpty || isEnabled == wasEnabled)
        {
            return;
        }

        // The attribute is changed in memory before saving the designation.
        var update = active.Designation.GetAttributes();
        update.ScrollText = isEnabled;

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            await caseContext.Repository.Write(w => w.Save(active.Designation));
        }
    }

    /// <summary>
    /// Check if the tune position changed, and if so,
    /// ask to save, save or ignore based on the user response.
    /// </summary>
    private async Task<bool> CheckAndSaveTunePosition()
    {
        // Compares the current position with the saved time for the current mode and, depending on
        // TuneSaveDecision, does nothing, asks the user, or saves without asking. Returns false
        // only when a save was attempted and refused.
        var mode = TuningModel.Mode;
        var savedPosition = GetSavedTunePosition(mode);
        var position = TimelineModel.Position;

        // Without the feature flag, saving also needs a non-empty timeline.
        var canSave = (Globals.HasFeature_Obsidian || !TimelineModel.Timeline.IsEmpty)
            && TuningModel.CanTuneClip;

        switch (TuneSaveDecision.Decide(mode,
            canSave,
            TuningModel.CanTuneLink,
            savedPosition,
            position,
            TuningModel.IsLinkStartUntuned,
            ActiveRecordSet.Designation?.TimeRange ?? TimeRange.Empty,
            AppSettings.Designations.LinkPadding,
            SuppressChangeConfirmation))
        {
            // No change, so nothing needs to be saved.
            case TuneSaveAction.None:
                return true;

            case TuneSaveAction.ConfirmThenSave: {
                var dialog = TranscriptToolkit.CreateConfirmUpdateDialog(mode, savedPosition.Value, position);
                if (await dialog.ShowDialog() != DialogResult.Yes)
                {
                    // Declining the prompt keeps the saved value and lets the caller go on.
                    return true;
                }
                // The dialog's option to stop asking is kept, and the next decision receives it.
                SuppressChangeConfirmation = dialog.SupressConfirmation;
                break;
            }
            default: {
                // The auto-save log names the record being saved: the link in link mode, otherwise
                // the designation.
                IMediaRecord record = ActiveRecordSet.Designation;
                if (mode == TuningMode.Link)
                {
                    record = ActiveRecordSet.Link;
                }
                Log.Info($"Auto-saving tune position for {Record.GetLabel(record, null, true)} at {position}");
                break;
            }
        }

        // A null result (nothing to save against) lets the caller go on as well.
        return (await SaveTunePosition()) != false;
    }

    /// <summary>
    /// If any of the given records matches this clip in some way, return true.
    /// </summary>
    protected bool IsAnySelected(IReadOnlyArray<IRecord> records)
    {
        if (records.Count == 0)
        {
            return false;
        }

        var active = ActiveRecordSet;
        var des = active.Designation;

        // The kind of the first record decides the test for all of them. Links match when their
        // parent key equals the designation's AutoId.
        return records[0] switch
        {
            Designation _ when des != null => records.ContainsEquivalent(des),
            Limit _ when des?.Limit is Limit limit => records.ContainsEquivalent(limit),
            Link _ when des != null => records
                .Any(r => (r as Link)?.ParentPrimaryKey == des.AutoId),
            _ => false
        };
    }

    /// <summary>
    /// Returns the position to the saved time for the current mode, pausing first.
    /// </summary>
    private async Task OnTunePositionReset()
    {
        var position = GetSavedTunePosition(TuningModel.Mode);
        if (position.HasValue)
        {
            if (Globals.HasFeature_Obsidian)
            {
                _tuneMonitor.CancelPreview();
                ObsidianPlayback.Pause(this);
            }
            else
            {
                await TimelineModel.Timeline.Pause();
            }
            TimelineModel.Position = position.Value;
        }
    }

    /// <summary>
    /// Null when the mode cannot be tuned right now, so callers neither move nor compare.
    /// </summary>
    private TimeSpan? GetSavedTunePosition(TuningMode mode)
    {
        return mode switch
        {
            TuningMode.Start when TuningModel.CanTuneClip => TuningModel.ClipStartTime,
            TuningMode.Stop when TuningModel.CanTuneClip => TuningModel.ClipStopTime,
            TuningMode.Link when TuningModel.CanTuneLink => TuningModel.LinkStartTime,
            _ => null,
        };
    }

    /// <summary>
    /// Applies the link tuning range, or none when forceResetCueRange is set or no link start is
    /// tuned.
    /// </summary>
    private void UpdateCueRange(bool forceResetCueRange = false)
    {
        var cueRange = LinkTuningRange.Compute(
            !forceResetCueRange && TuningModel.IsTuningLinkStart,
            TuningModel.ClipStartTime,
            TuningModel.ClipStopTime,
            OblaRoContext.AppSettings.Designations.LinkPadding);

        if (Globals.HasFeature_Obsidian)
        {
            // Under the feature flag, LinkTuningRange.Apply hands the range to the timeline model
            // and the tune monitor.
            LinkTuningRange.Apply(
                TimelineModel,
                _tuneMonitor,
                cueRange);
            return;
        }

        // With a range, the timeline is held inside it and the timeline model shows it as the
        // active range; without one, the hold is lifted and the whole timeline is active.
        if (cueRange is { } range)
        {
            var timeline = Content.Timeline;
            if (timeline == null)
            {
                return;
            }

            timeline.IsPositionRestrictedToCueRange = true;
            timeline.CueRange = range;
            TimelineModel.ActiveRange = range;
        }
        else
        {
            var timeline = Content.Timeline;
            if (timeline == null)
            {
                return;
            }

            timeline.IsPositionRestrictedToCueRange = false;
            timeline.ResetCueRange();
            TimelineModel.ActiveRange = timeline.TotalRange;
        }
    }

    protected override Task OnCaseClosed(CaseClosedMessage msg)
    {
        return ClearContent();
    }

    /// <summary>
    /// Set the current designation record set - handles null.
    /// </summary>
    private async Task<bool> TrySetActive(IRecord? record)
    {
        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return false;
        }

        using (caseContext)
        {
            switch (record)
            {
                // If it was a link with a valid parent, set the actual parent (designation).
                case Link link when ActiveRecordSet is var current:
                {
                    // When the link belongs to the designation already loaded, the current scene
                    // is reused and no search is needed.
                    var designation = link.Parent;
                    var scene = current.Scene;

                    // If the designation changes, find the scene that holds it.
                    if (current.Designation != designation)
                    {
                        scene = null;
                        if (designation != null)
                        {
                            // Otherwise the scene is the first scene record that has the
                            // designation as its attachment.
                            scene = (await caseContext.Repository
                                .Read(r => r.FindRecordsHavingAttachment(designation.DatabaseId.AsReadOnlyArrayOf(), false)))
                                .OfType<ISceneRecord>()
                                .FirstOrDefault();
                        }
                    }

                    return scene != null &&
                        await TrySetActive(new DesignationRecordSet(scene, link));
                }

                // If it was a parent, set the child (scene).
                case IScriptRecord script:
                {
                    await script.LoadChildren(caseContext.Repository);
                    // The first child scene that holds a designation.
                    var scene = (ISceneRecord?)script
                        .Children
                        .ReadOnly
                        .FirstOrDefault(c => (c as ISceneRecord)?.Attachment is Designation);
                    return scene != null && await TrySetActive(new DesignationRecordSet(scene));
                }
                // If it was the right type, set the designation.
                case ISceneRecord scene when scene.Attachment is Designation:
                {
                    return await TrySetActive(new DesignationRecordSet(scene));
                }
                default:
                {
                    return false;
                }
            }
        }
    }

    private async Task<bool> TrySetActive(DesignationRecordSet record, bool force = false)
    {
        using (TimedLocker.Lock(SyncLock))
        {
            // Valid even if designation is null (empty).
            if (!force && _lastTrySetActive.IsEquivalent(record))
            {
                return false;
            }

            _lastTrySetActive = record;
        }

        using var token = SetActiveRecordSetOp.CreateToken(true);

        try
        {
            // The load runs under the operation token; a cancellation ends it with false.
            return await token.Run(
                record,
                TrySetActiveInternal);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private async Task<bool> TrySetActiveInternal(DesignationRecordSet record, IExecutionStatus status)
    {
        var token = status.CancellationToken;

        // Any playback and preview stop first, with a 100 ms pause to let the stop settle before
        // content changes.
        if (Globals.HasFeature_Obsidian)
        {
            _tuneMonitor.CancelPreview();
            if (IsPlaybackRunning)
            {
                ObsidianPlayback.Pause(this);
                await Task.Delay(100);
            }
        }
        else if (TimelineModel.Timeline.IsPlaying)
        {
            // Stop playing before switching content, which is difficult to recover from otherwise.
            await TimelineModel.Timeline.Pause();
            await Task.Delay(100);
        }

        status.ThrowIfCancellationRequested();

        bool forceLoad;
        using (TimedLocker.Lock(SyncLock))
        {
            var current = ActiveRecordSet;
            // The save check may prompt only when no other load is running, a designation is
            // loaded, its clip can be tuned, and the request names a different designation, scene
            // or link. A null field in the request does not count as different, so loading the
            // empty set never prompts.
            forceLoad = _contentUpdateCount == 0 &&
                current.Designation != null &&
                TuningModel.CanTuneClip &&
                (
                    record.Designation?.IsEquivalent(current.Designation) == false ||
                    record.Scene?.IsEquivalent(current.Scene) == false ||
                    record.Link?.IsEquivalent(current.Link) == false
                );
        }

        // We always want to prompt if it's tuning mode AND it was previously active
        if (!await _saveCheck.Run(forceLoad, CheckAndSaveTunePosition))
        {
            return false;
        }

        // The hold may fail and leave caseContext null; it is disposed in the finally block.
        OblaRoContext.Case.TryHold(out var caseContext);
        try
        {
            if (record.Designation != null)
            {
                // A designation that no longer exists, or one marked read-only, is loaded as the
                // empty record set.
                var exists = caseContext != null &&
                    await caseContext.Repository.Read(r => r.Exists(record.Designation));
                if (!exists || record.Designation.Attributes?.IsReadOnly == true)
                {
                    // A missing or read-only designation is shown as an empty record.
                    record = DesignationRecordSet.Empty;
                }
            }

            // Counted as busy from here; the finally block undoes it.
            _contentUpdateCount++;
            OnPropertyChanged(nameof(IsBusy));

            // Link records start in link mode and all others in clip start mode. The mode-change
            // handlers run here, while the load count keeps them from refusing.
            await TuningModel.TrySetMode(record.Link != null
                ? TuningMode.Link
                : TuningMode.Start);

            using (TimedLocker.Lock(SyncLock))
            {
                status.ThrowIfCancellationRequested();

                // make sure the previous media is not loading
                TimelineModel.Timeline = Timeline.Empty;

                SelectedDesignationVideoIsMissing = false;
                SelectedDesignationHasVideo = true;
                ActiveSegmentFilename = null;
                VideoZoom = 1f;
                VideoCenterX = 0.5f;
                VideoCenterY = 0.5f;
                var previous = ActiveRecordSet;
                // The new set is stored before the handlers are moved from the old one to the new
                // one, so derived state is recomputed for it.
                ActiveRecordSet = record;

                UnbindRecordSet(previous);
                OnActiveDesignationChanged();
                BindRecordSet(record);

                // If the new record set is empty, clear so we can abort
                if (record.IsEmpty)
                {
                    status.ThrowIfCancellationRequested();
                    using (BeginNotifySuspensionScope(false))
                    using (Links.BeginNotifySuspensionScope(false))
                    {
                        SelectedDesignationHasVideo = false;
                        SelectedHighlighter = null;
                        SelectedLink = null;
                        TuningModel.IsTuningClipStart = true;
                        TuningModel.CanTuneClip = false;
                        TuningModel.CanTuneLink = false;
                        Links.Clear();
                        DesignationLines.Clear();

                        TaskExtensions.HandleFaulted(Task.Run(async () =>
                        {
                            try
                            {
                                // The background clear raises the load count by itself, so IsBusy
                                // stays true after this method's finally lowers it.
                                _contentUpdateCount++;
                                OnPropertyChanged(nameof(IsBusy));
                                token.ThrowIfCancellationRequested();
                                try
                                {
                                    if (Globals.HasFeature_Obsidian)
                                    {
                                        _composedSceneSignature = null;
                                        ContentHost.Detach();
                                    }
                                    else
                                    {
                                        await Content.ShowBlankCanvas();
                                    }
                                }
                                catch (InvalidOperationException)
                                {
                                }
                            }
                            finally
                            {
                                _contentUpdateCount--;
                                OnPropertyChanged(nameof(IsBusy));
                            }
                        }, token));
                        return true;
                    }
                }
            }

            Task? mediaTask = null;
            var segment = record.Segment;
            string? path = null;
            // path is set only when the segment's media file exists.
            var hasPath = segment?.TryFindExistingMediaPath(out path) ?? false;
            var isSynced = MediaRecord.IsTranscriptSynced(segment);
            // Media counts as present only when the segment is synced and the file exists. Tuning,
            // composing and the missing-video flag all follow from this.
            var anyScript = isSynced && OblaRoContext.FileManager.IsFile(path);
            using (TimedLocker.Lock(SyncLock))
            {
                status.ThrowIfCancellationRequested();
                if (hasPath)
                {
                    // The label shows the found file's name. A synced segment without a file still
                    // shows its recorded filename.
                    ActiveSegmentFilename = Path.GetFileName(path);
                }
                else if (segment != null && MediaRecord.IsTranscriptSynced(segment))
                {
                    // We want to display the segment even if it doesn't exist.
                    ActiveSegmentFilename = segment?.Filename;
                }
            }

            IRepositoryReadContext? contentRepo = await caseContext.Repository.OpenRead();

            using (contentRepo)
            {
                // need these to avoid concurrency errors with the below and processing segments.
                await record.Deposition.LoadChildren(contentRepo);
                await record.Designation.LoadChildren(contentRepo);
            }

            contentRepo = null;

            // Options are built once, the first time they are needed.
            if (Highlighters.Count == 0)
            {
                RebuildHighlighterOptions();
            }

            status.ThrowIfCancellationRequested();

            Composition? tuningComposition = null;
            string? tunedSignature = null;

            // Under the feature flag, a scene is composed only when media is present, and its
            // signature is taken at the same moment.
            if (Globals.HasFeature_Obsidian && anyScript)
            {
                tuningComposition = await ContentHost.Composer.Compose(
                    record.Scene,
                    caseContext.Repository,
                    EditorSceneContext);
                tunedSignature = ComputeSceneSignature(record.Designation!);

                status.ThrowIfCancellationRequested();
            }

            // The suspension makes the new links appear to be filling in.
            using (BeginNotifySuspensionScope(false))
            using (Links.BeginNotifySuspensionScope(false))
            {
                // The rows are replaced only when the link list changed, which keeps the selection
                // and row state of unchanged rows.
                var existingItems = Links.ReadOnly.ToItems();
                var records = record.Designation.Children.ReadOnly.Where(l => !l.IsDeleted).ToReadOnly();

                // swap out link items only when the links changed.
                var linkItems = Links.ReadOnly;
                if (!existingItems.IsSequenceEquivalent(records))
                {
                    linkItems = records.SelectToReadOnly(CreateLinkRow);
                    Links.Clear();
                    SelectedLink = null;
                }

                using (TimedLocker.Lock(SyncLock))
                {
                    status.ThrowIfCancellationRequested();
                    // The cue range is reset before the new media is shown.
                    UpdateCueRange(forceResetCueRange: true);

                    var needsFullLoad = false;
                    if (Globals.HasFeature_Obsidian)
                    {
                        if (tuningComposition != null)
                        {
                            var zoomedComposition = tuningComposition;
                            // A saved zoom file is applied to the composition. The zoom properties
                            // are set from it under _isSettingZoomFromContent so they do not apply
                            // it again; a width of 0.5 gives a zoom of 2.
                            if (DesignationVideoZoom.TryReadSavedZoom(
                                    record.Designation,
                                    OblaRoContext.FileManager,
                                    out var savedZoom) &&
                                DesignationVideoZoom.TryApplyZoom(
                                    ContentHost.Composer,
                                    zoomedComposition,
                                    savedZoom,
                                    out var appliedComposition))
                            {
                                zoomedComposition = appliedComposition;
                                _isSettingZoomFromContent = true;
                                try
                                {
                                    VideoZoom = 1f / savedZoom.Width;
                                    VideoCenterX = savedZoom.Center.X;
                                    VideoCenterY = savedZoom.Center.Y;
                                }
                                finally
                                {
                                    _isSettingZoomFromContent = false;
                                }
                            }

                            // The signature recorded here is what later recompose passes compare
                            // against.
                            _composedSceneSignature = tunedSignature;
                            // Attached with PreserveClocks, then seeked to the record's start.
                            ContentHost.Attach(zoomedComposition, AttachMode.PreserveClocks);
                            ContentHost.StartRenderLoop();
                            ObsidianPlayback.Seek(this, record.StartTime);
                            // A link load repeats its seek once the new content is ready, since
                            // the first seek can happen before that.
                            if (record.Link != null)
                            {
                                // Repeat the seek once the new content is ready.
                                SeekAgainWhenContentReady(
                                    zoomedComposition,
                                    record.StartTime);
                            }
                        }
                        else
                        {
                            // Without media, the host is detached and the signature cleared so no
                            // recompose runs.
                            _composedSceneSignature = null;
                            ContentHost.Detach();
                        }

                        mediaTask = Task.CompletedTask;
                    }
                    else
                    {
                        if (!anyScript)
                        {
                            mediaTask = Content.ShowBlankCanvas();
                        }
                        else
                        {
                            var existingDrawing =
                                Content.DescendantMediaDrawings.OfType<AudiovisualDrawing>().FirstOrDefault()
                                ?? Preloaded.FirstOrDefault(i => i.Media?.Info?.Path == path);
                            var existingMedia = existingDrawing?.Media;
                            var fitLayout = existingDrawing?.Layout as FitLayout;
                            var hasZoom = fitLayout != null && !fitLayout.FitRange.IsFullBounds;
                            var hasDesignationMedia = record.Designation.TryFindExistingMediaPath(out _);

                            // Other media, a zoomed drawing or a designation with its own
                            // media can't reuse the shown drawing.
                            if (path != existingMedia?.Info?.Path | hasZoom | hasDesignationMedia)
                            {
                                needsFullLoad = true;
                            }
                        }

                        // The same file already shown is only seeked.
                        if (!needsFullLoad && mediaTask == null)
                        {
                            var currentMedia = Content.DescendantMediaDrawings.OfType<AudiovisualDrawing>().FirstOrDefault()?.Media;
                            if (path == currentMedia?.Info?.Path)
                            {
                                mediaTask = currentMedia.Seek(record.StartTime);
                            }
                        }

                        // A preloaded drawing for this file is wrapped in a new canvas and shown.
                        if (!needsFullLoad && mediaTask == null && Preloaded.Count > 0)
                        {
                            var media = Preloaded.ReadOnly.FirstOrDefault(i => i.Media?.Info?.Path == path);
                            if (media != null)
                            {
                                var canvas = new Canvas(CanvasContext);
                                var container = new MediaContainer(CanvasContext);
                                container.Panes.SetItems(new MediaPane
                                {
                                    Children = { media }
                                });
                                canvas.Children.SetItems(container);
                                mediaTask = Content.ShowCanvas(canvas);
                            }
                        }

                        // Everything else loads the designation's media, and the cue range is
                        // reset for it.
                        if (mediaTask == null)
                        {
                            mediaTask = Content.ShowMedia(record.Designation);
                            UpdateCueRange(forceResetCueRange: true);
                        }
                    }

                    Guard.IsNotNull(mediaTask);

                    // Select the record's link, if it exists in the list.
                    var selectedLink = record.Link == null
                       ? null
                       : linkItems.FirstOrDefault(l => l.Item!.IsEquivalent(record.Link));

                    Links.SetItems(linkItems);
                    SelectedDesignationVideoIsMissing = isSynced && !anyScript;
                    SelectedDesignationHasVideo = isSynced;
                    SetSelectedLinkCore(selectedLink);

                    TuningModel.Clip = record.Designation;
                    TuningModel.Link = selectedLink?.Item;
                    TuningModel.CanTuneClip = anyScript;
                    // Link tuning also needs a link in the tuning model.
                    TuningModel.CanTuneLink = anyScript && TuningModel.HasLink;

                    RefreshLinkTuningFlags();
                }

                status.ThrowIfCancellationRequested();
                // The media is awaited outside the lock, after all state has been updated.
                await mediaTask;

                // In case command availability changed
                await ViewModelContext.CommandManager.InvalidateAll();

                // The new content starts with nothing unsaved.
                IsTunePositionUnsaved = false;

                status.ThrowIfCancellationRequested();

                // Without the flag, the zoom is read back from a fitted layout. Bounds half the
                // full width give a zoom of 2, with the centre taken from the normalized bounds.
                if (!Globals.HasFeature_Obsidian)
                {
                    var video = Content.DescendantMediaDrawings.OfType<AudiovisualDrawing>().FirstOrDefault();
                    if (video != null)
                    {
                        await video.LoadSources(CanvasContext, status.CancellationToken);
                        if (video.Layout is FitLayout fit && !fit.FitRange.IsFullBounds)
                        {
                            var center = fit.FitRange.NormalizedBounds.Center;
                            var size = fit.FitRange.FullSize / fit.FitRange.Bounds.Size;

                            using (BeginNotifySuspensionScope(false))
                            {
                                VideoZoom = size.Width;
                                VideoCenterX = center.X;
                                VideoCenterY = center.Y;
                            }
                        }
                    }

                    // The timeline is handed to the timeline model only after seeking to the
                    // record's start.
                    await Content.Timeline.Seek(record.StartTime);
                    TimelineModel.Timeline = Content.Timeline;
                }

                await RebuildScrollingTextFromTimeline();

                if (Globals.HasFeature_Obsidian)
                {
                    ResetTimelineRanges_Obsidian(true);
                }
                else
                {
                    ResetTimelineRanges(null, true);
                }

                // A link record starts link tuning once the media is shown.
                var isSetLinkTuningActive = record.Link != null;
                if (isSetLinkTuningActive)
                {
                    status.ThrowIfCancellationRequested();
                    await SetLinkTuningActive();
                }

                // The cue range is reset for clip tuning, or set to the link tuning range when a
                // link is tuned.
                UpdateCueRange(!isSetLinkTuningActive);

                if (!Globals.HasFeature_Obsidian)
                {
                    // Preload the next scene's media in the background.
                    var loaded = record;
                    // The record set is copied to a local so the background preload uses the set
                    // that was loaded.
                    TaskExtensions.HandleFaulted(Task.Run(() => PreloadNextSceneMedia(loaded, status.CancellationToken)));
                }
            }
        }
        finally
        {
            // Undoes this load's busy count on every exit, including cancellation and the
            // empty-set return.
            using (TimedLocker.Lock(SyncLock))
            {
                _contentUpdateCount--;
            }

            OnPropertyChanged(nameof(IsBusy));
            caseContext?.Dispose();
        }

        return true;
    }

    /// <summary>
    /// Loads the media of the scene after the given one, if it is another file,
    /// so switching to it is quicker.
    /// </summary>
    private async Task PreloadNextSceneMedia(DesignationRecordSet record, CancellationToken cancellationToken)
    {
        var scene = record.Scene;
        if (scene == null || !ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            var next = await caseContext.Repository.Read(r => scene.GetNextSibling(r));
            var nextSegment = ((next as ISceneRecord)?.Attachment as Designation)?.Parent;
            if (nextSegment == null)
            {
                return;
            }

            var currentPath = record.Segment.GetAbsoluteFilePath();
            var nextPath = nextSegment.GetAbsoluteFilePath();
            if (!OblaRoContext.FileManager.IsFile(nextPath) || nextPath == currentPath)
            {
                return;
            }

            // A short delay before loading, so the current load can go first.
            await Task.Delay(100);
            var drawings = await MediaProvider.GetMediaDrawings(
                nextSegment.AsReadOnlyArrayOf(),
                false,
                CanvasContext,
                cancellationToken);
            // Drawings are moved into Preloaded, replacing any earlier preload, and the returned
            // list is cleared.
            Preloaded.SetItems(ReadOnlyArray.ToReadOnly<AudiovisualDrawing>(drawings.ReadOnly));
            drawings.Clear();
        }
    }

    /// <summary>
    /// Attaches the handlers that keep the editor current with the record set's deposition,
    /// segment, designation and link. UnbindRecordSet must remove the same set when another record
    /// set becomes active.
    /// </summary>
    private void BindRecordSet(DesignationRecordSet record)
    {
        if (record.IsEmpty)
        {
            return;
        }

        {
            record.Deposition.Changed += Deposition_Changed;
            record.Deposition.Deleted += Deposition_Deleted;

            // listen for when the segment changes, which will change
            // file availability and item changes (deposition syncing)
            record.Segment.ChangedAsync += Segment_ChangedAsync;

            record.Designation.ChangedAsync += Designation_Changed;
            record.Designation.Deleted += Designation_Deleted;
            record.Designation.AssociatedChangedAsync += Designation_AssociatedChanged;
            record.Designation.ChildCollectionChanged += Designation_ChildCollectionChanged;
            record.Designation.ChildAssociatedDeleted += Designation_ChildAssociatedDeleted;

            if (record.Link != null)
            {
                record.Link.Deleted += Link_Deleted;
            }
        }
    }

    /// <summary>
    /// Mirror of BindRecordSet, removing each handler from the record set that stops being active.
    /// </summary>
    private void UnbindRecordSet(DesignationRecordSet active)
    {
        if (active.IsEmpty)
        {
            return;
        }

        {
            active.Deposition.Changed -= Deposition_Changed;
            active.Deposition.Deleted -= Deposition_Deleted;

            active.Segment.ChangedAsync -= Segment_ChangedAsync;

            active.Designation.ChangedAsync -= Designation_Changed;
            active.Designation.Deleted -= Designation_Deleted;
            active.Designation.AssociatedChangedAsync -= Designation_AssociatedChanged;
            active.Designation.ChildCollectionChanged -= Designation_ChildCollectionChanged;
            active.Designation.ChildAssociatedDeleted -= Designation_ChildAssociatedDeleted;

            if (active.Link != null)
            {
                active.Link.Deleted -= Link_Deleted;
            }
        }
    }

    /// <summary>
    /// Moves the editor off the active link when that link is deleted.
    /// </summary>
    private Task OnActiveLinkDeleted()
    {
        var deleted = ActiveRecordSet.Link;
        return deleted != null ? LeaveDeletedLink(deleted) : Task.CompletedTask;
    }

    /// <summary>
    /// Applies a zoom change to the shown video.
    /// </summary>
    private void OnVideoZoomChanged(float zoom)
    {
        if (Globals.HasFeature_Obsidian)
        {
            if (_isSettingZoomFromContent)
            {
                return;
            }

            // Under the flag, bounds come from the zoom and current centre. When applied, the
            // centre in the computed bounds is written back under the guard flag so it is not
            // applied a second time.
            var timelineConfig = DesignationVideoZoom.ComputeBounds(zoom, VideoCenterX, VideoCenterY);
            if (DesignationVideoZoom.TryApplyZoom(ContentHost, timelineConfig))
            {
                _isSettingZoomFromContent = true;
                try
                {
                    VideoCenterX = timelineConfig.Center.X;
                    VideoCenterY = timelineConfig.Center.Y;
                }
                finally
                {
                    _isSettingZoomFromContent = false;
                }
            }
            return;
        }

        var feature = Content.DescendantMediaDrawings
            .OfType<AudiovisualDrawing>()
            .FirstOrDefault();

        if (feature != null)
        {
            var layout = feature.Layout as FitLayout ?? new FitLayout();
            // Without the flag, the current centre is kept and a square of side 1/zoom is placed
            // around it: zoom 2 at (0.5, 0.5) gives 0.25–0.75 on both axes.
            var point = layout.FitRange.NormalizedBounds.Center;
            layout.HorizontalAlign = Drawing.HorizontalAlign.Fit;
            layout.VerticalAlign = Drawing.VerticalAlign.Fit;
            layout.Fit = Fit.Scaled;

            var extent = layout.FitRange.NormalizedBounds;
            zoom = zoom.Constrain(1f, 100f);
            var size = new Size(1 / zoom, 1 / zoom);

            var origin = point.Subtract(size.ToPoint() / 2);
            extent = new Extent(origin, size);
            var constrained = default(Extent);
            // TryConstrain fits the extent into the unit square when it can; otherwise the
            // unconstrained extent is used.
            if (extent.TryConstrain(new Extent(0f, 0f, 1f, 1f), out constrained))
            {
                extent = constrained;
            }

            layout.FitRange.NormalizedBounds = extent;
            feature.Layout = layout;
            // The centre is written back after constraining, which also runs OnVideoCenterChanged.
            VideoCenterX = extent.Center.X;
            VideoCenterY = extent.Center.Y;
        }
    }

    /// <summary>
    /// Applies a centre change at the current zoom.
    /// </summary>
    private void OnVideoCenterChanged(float x, float y)
    {
        if (Globals.HasFeature_Obsidian)
        {
            if (_isSettingZoomFromContent)
            {
                return;
            }

            var timelineConfig = DesignationVideoZoom.ComputeBounds(VideoZoom, x, y);
            DesignationVideoZoom.TryApplyZoom(ContentHost, timelineConfig);
            return;
        }

        var feature = Content.DescendantMediaDrawings
            .OfType<AudiovisualDrawing>()
            .FirstOrDefault();

        if (feature != null)
        {
            var layout = feature.Layout as FitLayout ?? new FitLayout();
            layout.HorizontalAlign = Drawing.HorizontalAlign.Fit;
            layout.VerticalAlign = Drawing.VerticalAlign.Fit;
            layout.Fit = Fit.Scaled;

            var extent = layout.FitRange.NormalizedBounds;
            // Without the flag, the centre becomes a top-left corner kept inside the frame: width
            // 0.5 and centre x 0.9 give 0.65, clamped to 0.5.
            x = x - extent.Size.Width / 2;
            y = y - extent.Size.Height / 2;
            var point = new Point(
                x.Constrain(0, 1 - extent.Width),
                y.Constrain(0, 1 - extent.Height));

            extent = new Extent(point, extent.Size);
            layout.FitRange.NormalizedBounds = extent;
            feature.Layout = layout;
        }
    }

    private async Task OnDepositionChanged()
    {
        // A deposition change can affect tuning times and lines, so the tuning model is refreshed
        // and the text rebuilt with force.
        TuningModel.Refresh();
        await RebuildScrollingTextFromTimeline(forceReloadLines: true);
    }

    private Task Segment_ChangedAsync(object? sender, EventArgs e)
    {
        // A changed segment can change media availability or sync, so the record set is reloaded
        // with force.
        return TrySetActive(ActiveRecordSet, true);
    }

    private void Designation_ChildCollectionChanged(object? sender, Collections.Specialized.CollectionChangeEventArgs e)
    {
        TaskExtensions.HandleFaulted(OnActiveLinksChanged(e.Changes));
    }

    private Task Designation_AssociatedChanged(object? sender, EventArgs e)
    {
        return OnActiveDesignationChangedAsync();
    }

    private Task Designation_Changed(object? sender, EventArgs e)
    {
        return OnActiveDesignationChangedAsync();
    }

    /// <summary>
    /// Applies attribute changes, then recomposes if the scene signature changed.
    /// </summary>
    private async Task OnActiveDesignationChangedAsync()
    {
        OnActiveDesignationChanged();
        await RecomposeSceneIfChanged_Obsidian();
    }

    private void Deposition_Changed(object? sender, EventArgs e)
    {
        TaskExtensions.HandleFaulted(OnDepositionChanged());
    }

    private void Deposition_Deleted(object? sender, EventArgs e)
    {
        TaskExtensions.HandleFaulted(ClearContent());
    }

    private void Designation_Deleted(object? sender, EventArgs e)
    {
        TaskExtensions.HandleFaulted(ClearContent());
    }

    private void Designation_ChildAssociatedDeleted(object? sender, RecordKeysEventArgs e)
    {
        // If the active link is among the deleted keys, the editor leaves it; otherwise only the
        // matching rows are removed and the scene may need recomposing.
        var keys = e.Values.SelectToReadOnly(s => s.PrimaryKey);
        if (keys.Contains(ActiveRecordSet.Link?.AutoId ?? 0))
        {
            TaskExtensions.HandleFaulted(OnActiveLinkDeleted());
            return;
        }

        Links.RemoveAll(l => keys.Contains(l.Item!.AutoId));

        TaskExtensions.HandleFaulted(RecomposeSceneIfChanged_Obsidian());
    }

    private void Link_Deleted(object? sender, EventArgs e)
    {
        TaskExtensions.HandleFaulted(OnActiveLinkDeleted());
    }

    private void HandleRecordSelectionChanged(object sender, RecordSelectionChangedMessage msg)
    {
        // Only the first case record of the message is used.
        TaskExtensions.HandleFaulted(RefreshSelection(
            msg.Records.OfType<ICaseRecord>().FirstOrDefault()));
    }

    private Task Highlighters_ItemsChanged(object sender, EventArgs e)
    {
        // Rebuilds the options and returns a task for the async event.
        return TaskHelper.InvokeAndReturnAsTask(RebuildHighlighterOptions);
    }

    /// <summary>
    /// Pauses before the mode changes, runs the save check, and moves to the saved position of the
    /// new mode.
    /// </summary>
    private async Task TuningModel_ModeChanging(object sender, ValueChangeEventArgs<TuningMode> e)
    {
        if (Globals.HasFeature_Obsidian)
        {
            _tuneMonitor.CancelPreview();
            ObsidianPlayback.Pause(this);
        }
        else
        {
            await TimelineModel.Timeline.Pause();
        }

        // Can never refuse while a new designation is loading.
        bool isLoading;
        using (TimedLocker.Lock(SyncLock))
        {
            isLoading = _contentUpdateCount != 0;
        }

        // The change can be refused only if the event allows it and no load is in progress; during
        // a load the save check runs but the mode still changes.
        var canRefuse = e.IsCancelable && !isLoading;
        if (!await _saveCheck.Run(canRefuse, CheckAndSaveTunePosition) && canRefuse)
        {
            e.IsCancelled = true;
            return;
        }

        // Before the switch the cue range is reset, so the move below is not held by the old
        // range.
        UpdateCueRange(forceResetCueRange: true);
        var position = GetSavedTunePosition(e.Value);
        if (position.HasValue)
        {
            TimelineModel.Position = position.Value;
        }
    }

    private Task TuningModel_ModeChanged(object sender, ValueChangeEventArgs<TuningMode> e)
    {
        // After the switch the cue range is set for the new mode, so link tuning gets its range.
        UpdateCueRange(forceResetCueRange: false);
        RefreshLinkTuningFlags();
        IsTunePositionUnsaved = false;

        // The tune indicator is for link tuning only.
        if (e.Value != TuningMode.Link)
        {
            // Outside link mode no row is tuned, so the selection is dropped without tuning.
            SetSelectedLinkCore(null);
        }

        return Task.CompletedTask;
    }

    private void TuningModel_TunePositionReset(object? sender, EventArgs e)
    {
        TaskExtensions.HandleFaulted(OnTunePositionReset());
    }

    /// <summary>
    /// Position changes announced by the timeline model also update the unsaved flag.
    /// </summary>
    private void TimelineModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TimelineModel.Position))
        {
            UpdateTunePositionUnsaved(TimelineModel.Position);
        }
    }

    /// <summary>
    /// Indicate if there is an unsaved tune position.
    /// </summary>
    private void UpdateTunePositionUnsaved(TimeSpan position)
    {
        // Ignore position changes while loading content.
        if (_contentUpdateCount != 0 || !TuningModel.CanTuneClip)
        {
            return;
        }

        var savedPosition = GetSavedTunePosition(TuningModel.Mode);
        // Unsaved only when a saved time exists for the mode and the position differs from it.
        IsTunePositionUnsaved = savedPosition != null && position != savedPosition.Value;
    }

    private void PresentationSettings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the Aspect setting is mirrored to the content host.
        if (e.PropertyName == nameof(PresentationSettings.Aspect))
        {
            ContentHost.Aspect = OblaRoContext.AppSettings.Presentation.Aspect;
        }
    }
}
