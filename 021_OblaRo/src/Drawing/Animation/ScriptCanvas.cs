/*
 * Presents a script record as a sequence of scenes on a canvas built from four layered element
 * containers (timeline, text, media, video), whose normalized bounds UpdateContainerLayouts
 * recomputes whenever visibility, the active elements or the scene change. GetScene builds scenes
 * on demand from the script's child records and lays their cue ranges end to end on the script
 * timeline. ChangeScene loads a scene while holding a canvas reference and a case context, swaps
 * it in as CurrentScene, and cancels any earlier change still in flight through a shared
 * cancellation source. After each load, PreloadScene can load the next scene in the background for
 * GetScene to pick up. The navigation methods run GetScene, then ChangeScene, then AutoPlay, and
 * scene end events drive auto-advance. Reference lifecycle hooks watch the script and settings to
 * invalidate the scene cache, and release every scene when the last reference goes.
 */
using System.Threading;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Utils;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Drawing.Animation;

/// <summary>
/// Canvas for a script.
/// </summary>
public class ScriptCanvas : Canvas, IScriptCanvas
{
    #region Fields

    /// <summary>
    /// Source for the scene change in flight. Each non-null ChangeScene replaces it under SyncLock
    /// after cancelling the previous one, and CleanUp cancels it too, so an older load still
    /// awaiting stops at its next cancellation check.
    /// </summary>
    private CancellationTokenSource? _sceneChangeCancellationTokenSource;
    /// <summary>
    /// Source for the background preload in flight. PreloadScene cancels and replaces it under
    /// SyncLock, so only the newest prefetch can reach PreloadedScene.
    /// </summary>
    private CancellationTokenSource? _scenePreloadCancellationTokenSource;
    /// <summary>
    /// Backing field for CurrentScene; the setter moves the Ended and TimelinePositionChanged
    /// subscriptions whenever this value changes.
    /// </summary>
    private IMediaAnimation? _currentScene;
    /// <summary>
    /// Backing field for SceneTimeline; while it is null, the getter returns Timeline.Empty.
    /// </summary>
    private ITimeline? _sceneTimeline;

    #endregion
    
    #region Events

    /// <summary>
    /// Raised from the CurrentScene setter, only when the stored scene actually changes.
    /// </summary>
    public event EventHandler? SceneChanged;

    #endregion
    
    #region Constructors

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="script">The script.</param>
    /// <param name="canvasContext">The canvas context.</param>
    /// <param name="settings">The show settings.</param>
    public ScriptCanvas(
        IScriptRecord script,
        ICanvasContext canvasContext,
        DesignationSettings settings) : base(canvasContext)
    {
        // These settings drive text and video visibility, video size and position, split screen
        // for dynamic links, prefetching and scene invalidation across the class.
        DesignationSettings = settings;
        
        // The script timeline wraps a clockless timeline spanning zero to TimeSpan.MaxValue.
        // GetScene later sets its offset and cue range to the summed length of all scenes.
        ScriptTimelineInternal = new OffsetTimeline
        {
            Source = new Timeline(
                hasOwnClock: false,
                range: new TimeRange(TimeSpan.Zero, TimeSpan.MaxValue))
        };

        // Z-indexes stack the containers as timeline 7, text 8, media 9 and video 10. Each
        // container's Layout is one of the four RangeLayouts whose NormalizedBounds
        // UpdateContainerLayouts assigns.
        TimelineElementContainer = new ElementContainer(CanvasContext)
        {
            ZIndex = 7,
            Layout = TimelineLayout,
            Mask = null,
            AutoGenerateMask = false,
        };
        
        TextElementContainer = new ElementContainer(CanvasContext)
        {
            ZIndex = 8,
            Layout = TextLayout,
            // Visibility should be controlled by user.
            AutoGenerateMask = false,
        };
        
        // The media container uses the nested subclass, whose child list keeps at least one
        // MediaContainer child at all times.
        MediaElementContainer = new MediaElementContainerInternal(this)
        {
            ZIndex = 9,
            Layout = MediaLayout,
            // Background should be normal, and the split video will have its own mask.
            AutoGenerateMask = false,
            Mask = null,
            // Linked media may exist alongside full screen text and video.
            IsConstrainedToLayoutBounds = false
        };
        
        // The video container draws above the media container. When both are visible,
        // UpdateContainerLayouts places it as an inset over the media.
        VideoElementContainer = new ElementContainer(CanvasContext)
        {
            ZIndex = 10,
            Layout = VideoLayout,
            AutoGenerateMask = false,
            Mask = null
        };
        

        // Script is assigned before the TimelineScript branch below, because that branch and
        // BuildTimelineEntries read it.
        Script = script;
        Children.Add(TextElementContainer);
        Children.Add(MediaElementContainer);
        Children.Add(VideoElementContainer);
        Children.Add(TimelineElementContainer);

        // The element list tracks the active element of each container. Any change of an active
        // element recomputes the container layouts.
        Elements = new ScriptElementList(this);
        Elements.ActiveElementChanged += HandleContainerChanged;
            
        // A visibility change on a container also recomputes the layouts, since each visible
        // container takes space from the others.
        TextElementContainer.VisibleChanged += HandleContainerChanged;
        VideoElementContainer.VisibleChanged += HandleContainerChanged;
        TextElementContainer.VisibleChanged += HandleContainerChanged;
        TimelineElementContainer.VisibleChanged += HandleContainerChanged;

        // Only timeline scripts get a TimelineDrawing. Its element is added to the timeline
        // container, and its visible date range and entries are built from the script's scenes.
        if (Script is TimelineScript timelineScript)
        {
            TimelineDrawing = new TimelineDrawing(CanvasContext);
            // The element begins at TimeSpan.MinValue, which is earlier than any script position
            // that Elements.SetPosition can receive.
            var timelineElement = new TimelineElement(TimeSpan.MinValue, TimelineDrawing, CanvasContext);
            Elements.Add(TimelineElementContainer, timelineElement);
            UpdateTimelineScriptVisibleRange();
            TimelineDrawing.Entries.SetItems(BuildTimelineEntries());
        }
    }

    /// <inheritdoc />
    public override async Task<ReferenceHoldingList<Canvas>?> CloneWithReference(
        CancellationToken token = new CancellationToken())
    {
        // Cloning rebuilds the canvas from the script rather than copying drawings. It takes the
        // referring record of the first descendant media drawing, and if that is a scene whose
        // parent is a script, it creates a new ScriptCanvas on that script. Any other case falls
        // back to the base clone.
        if (this.Children.DescendantMediaDrawings.OfType<MediaDrawing>().ToReadOnly()
                .SelectToReadOnly(c => c.RecordSet.ReferringRecord).FirstOrDefault() is ISceneRecord s &&
            s.Parent is IScriptRecord script)
        {
            var cloned = new ReferenceHoldingList<Canvas>();
            // With no current scene, the clone opens at scene 0. The position is read from
            // SceneTimeline, which is Timeline.Empty when no scene timeline is set.
            var sceneIndex = CurrentScene?.Index ?? 0;
            var scenePosition = SceneTimeline.Position;
            
            // The auto-start and link flags are copied so that the clone makes the same playback
            // decisions as this canvas.
            var canvas = new ScriptCanvas(script, CanvasContext, DesignationSettings)
            {
                AutoStartWaitTimers = AutoStartWaitTimers,
                AutoStartAudiovisuals = AutoStartAudiovisuals,
                AutoStartDesignations = AutoStartDesignations,
                HideAllLinks = HideAllLinks
            };

            // ShowScene goes through GetScene and ChangeScene, and both give up when
            // TryHoldReferenceIfAny fails. The new canvas therefore holds a reference of its own
            // while it loads.
            using (canvas.HoldReference())
            {
                // doNotAutoPlay is true, so AutoPlay is skipped. ChangeScene leaves the scene
                // timeline paused, and the clone stays paused at the copied position after the
                // Seek.
                await canvas.ShowScene(sceneIndex, true);
                await canvas.SceneTimeline.Seek(scenePosition);
                cloned.Add(canvas);
            }
            
            return cloned;
        }

        // Canvases without a scene-backed media drawing are cloned by the base implementation.
        return await base.CloneWithReference(token);
    }
    
    /// <summary>
    /// Toggles the scrolling text visibility.
    /// </summary>
    /// <returns>Whether the text is visible.</returns>
    public Change<bool> ToggleText()
    {
        // Holds the target state, which is the opposite of the current text visibility.
        var wasTextVisible = !Elements.IsActiveContentVisible(TextElementContainer);
        var defaultTextVisibility = GetDefaultTextVisibility();
        // An override is recorded only when the target differs from the default, so toggling back
        // to the default clears it. For example, if text is shown by default and currently
        // visible, the target is false, and the override becomes false.
        if (wasTextVisible != defaultTextVisibility)
            TextVisibilityOverride = wasTextVisible;
        else TextVisibilityOverride = null;
        var change = SetTextVisibility(wasTextVisible);
        // If SetTextVisibility could not reach the target, for example because scrolling text is
        // disabled and it reports false, the override is dropped so that it does not linger.
        if (change.Value != wasTextVisible)
            TextVisibilityOverride = null;
        return change;
    }

    public Change<bool> ToggleLinkedSplitScreen()
    {
        // The current split state comes from the override when one is set. Otherwise it comes from
        // the active linked element's SplitScreen flag, and it is false when no linked element is
        // active. The negation of that state is applied.
        var wasFullScreen = this.SplitScreenOverride ?? 
            (Elements.GetActiveElement(MediaElementContainer) is LinkedMediaElement linkElement &&
             linkElement.SplitScreen);
        return SetLinkedSplitScreen(!wasFullScreen);
    }

    public Change<bool> SetLinkedSplitScreen(bool isSplitScreen)
    {
        // The change reports the previous override, or false when none is set. It does not report
        // the linked element's own split flag.
        var wasSplitScreenOverride = this.SplitScreenOverride ?? false;
        // UpdateContainerLayouts applies this override only while a LinkedMediaElement is the
        // active media element.
        this.SplitScreenOverride = isSplitScreen;
        UpdateContainerLayouts();
        return Change.Create(isSplitScreen, wasSplitScreenOverride);
    }

    public Change<bool> SetTextVisibility(bool isVisible)
    {
        // With scrolling text disabled in the settings, the method reports false for both values
        // and changes nothing.
        if (DesignationSettings.ScrollingTextSettings.IsVisible == false)
            return Change.Create(false, false);
        
        var wasTextVisible = Elements.IsActiveContentVisible(TextElementContainer);
        // If the text is already in the requested state, the method returns without touching the
        // layouts.
        if (wasTextVisible == isVisible)
            return Change.Create(isVisible, wasTextVisible);
        
        // Showing goes through Elements so that the active text element's content becomes visible.
        // Hiding only hides the container.
        if (isVisible)
            Elements.SetActiveContentVisible(TextElementContainer, true);
        else TextElementContainer.IsVisible = false;
        UpdateContainerLayouts();
        // The state is read again after the layout pass, because UpdateContainerLayouts can
        // reverse it. For example, it hides the text again when the default says hidden and no
        // override applies, which is always the case outside designation scenes.
        isVisible = Elements.IsActiveContentVisible(TextElementContainer);
        return Change.Create(isVisible, wasTextVisible);
    }
    
    /// <summary>
    /// Toggles the video visibility.
    /// </summary>
    /// <returns>Whether the video is visible.</returns>
    public Change<bool> ToggleVideo()
    {
        // Holds the target state, which is the opposite of the current video visibility.
        var wasVideoVisible = !IsVideoVisible();
        var defaultVideoVisibility = GetDefaultVideoVisibility();
        // As with text, the override is stored only when the target differs from the default video
        // visibility. Toggling back to the default clears it.
        if (wasVideoVisible != defaultVideoVisibility)
            VideoVisibilityOverride = wasVideoVisible;
        else VideoVisibilityOverride = null;
        var change = SetVideoVisibility(wasVideoVisible);
        // If the layout pass forced the video back, for example because no MediaElement is active
        // in the video container, the override is cleared.
        if (change.Value != wasVideoVisible)
            VideoVisibilityOverride = null;
        return change;
    }
    
    public Change<bool> SetVideoVisibility(bool isVisible)
    {
        // Works like SetTextVisibility, but without the settings gate.
        var wasVisible = Elements.IsActiveContentVisible(VideoElementContainer);
        if (wasVisible == isVisible)
            return Change.Create(isVisible, wasVisible);
        
        if (isVisible)
            Elements.SetActiveContentVisible(VideoElementContainer, true);
        else VideoElementContainer.IsVisible = false;
        UpdateContainerLayouts();
        // The state is read again because UpdateContainerLayouts reconciles video visibility with
        // the default and the override, and may undo the request.
        isVisible = Elements.IsActiveContentVisible(VideoElementContainer);
        return Change.Create(isVisible, wasVisible);
    }

    public bool IsVideoVisible() => 
        Elements.IsActiveContentVisible(VideoElementContainer);

    public async Task<CanvasChange> ClearLinkedMedia()
    {
        // The replacement element keeps the outgoing linked element's HideText flag. When no
        // linked element is active, that flag counts as false.
        var wasElement = Elements.GetActiveElement(MediaElementContainer) as LinkedMediaElement;
        var wasSplitScreen = wasElement?.SplitScreen;
        var wasHideVideo = wasElement?.HideVideo;
        var wasHideText = wasElement?.HideText;
        
        // ReplaceActive builds the replacement through the factory. The factory receives a value t
        // from the element list and passes it on as the new element's first argument.
        var change = await Elements.ReplaceActive(
            MediaElementContainer,
            t => new ClearLinkedMediaElement(t, wasHideText == true, CanvasContext));

        // Layouts are recomputed because the active media element changed, and split screen and
        // text defaults depend on it.
        UpdateContainerLayouts();
        return change;
    }
    
    /// <summary>
    /// In a designation scene, linked media can be shown only when this canvas is the
    /// presentation's active canvas and every pane shows an image. In other scenes, every pane must
    /// show an image, the current panes must be split, and the current container must be able to
    /// keep them with reuse requested.
    /// </summary>
    public bool CanShowLinkedMedia(IReadOnlyArray<MediaPane> panes, bool reuseActivePaneIfPossible)
    {
        var scene = CurrentScene;
        var isDesignation = scene is DesignationAnimation;
        // The property pattern requires a presentation context whose content has a non-null active
        // canvas that is this canvas.
        var isActive = CanvasContext is IPresentationContext {PresentationContent.ActiveCanvas: { } ac} && ac == this;

        if (isDesignation && !isActive)
            return false;

        // All returns true for an empty pane array, so no panes counts as full screen.
        var newIsFullScreen = panes.All(p => p.ActiveMedia is ImageDrawing);

        var existingContainer = MediaContainer;
        var existingPanes = existingContainer?.Panes;
        var isExistingSplit = existingPanes?.IsSplit ?? false;
        
        // This is false when reuse was not requested, when no media container exists, or when the
        // container reports that it cannot keep the panes.
        var canKeepExisting = reuseActivePaneIfPossible &&
                              existingContainer?.Panes.CanKeepExistingPanes(panes) == true;

        if (isDesignation && !newIsFullScreen)
            return false;

        if (!isDesignation)
        {
            if (!newIsFullScreen || !isExistingSplit || !canKeepExisting)
                return false;
        }

        return true;
    }
    
    public async Task<CanvasChange> ShowLinkedMedia(IReadOnlyArray<MediaPane> panes, bool reuseActivePanesIfPossible)
    {
        // The existing media container is reused only when reuse is requested and it can keep the
        // given panes. Otherwise, a new container at ZIndex -1 receives them.
        var container = this.Canvas?.MediaContainer;
        if (reuseActivePanesIfPossible == false ||
            container?.Panes.CanKeepExistingPanes(panes) != true)
        {
            container = new MediaContainer(CanvasContext)
            {
                ZIndex = -1,
            };
        }
        else if (container.SplitScreenMode == SplitScreenMode.SplitHorizontal)
        {
            // In a horizontal split with a single incoming pane that has active media, another
            // active pane (one that is not the incoming pane) copies its media layout onto that
            // media.
            if (panes.Count == 1 && panes[0].ActiveMedia is { } audiovisual)
            {
                var virtualInactivePane = container.ActivePanes
                    .Except(panes[0].Yield())
                    .FirstOrDefault();
                if (virtualInactivePane is not null && audiovisual is not null)
                {
                    virtualInactivePane.CopyMediaLayoutTo(audiovisual);
                }
            }
        }
        
        // The change is merged with the element replacement below, so the returned change covers
        // both.
        var change = await container.Panes.ShowMediaPanes(panes, true);

        var wasElement = Elements.GetActiveElement(MediaElementContainer) as LinkedMediaElement;
        var wasSplitScreen = wasElement?.SplitScreen ?? false;
        var wasHideVideo = wasElement?.HideVideo ?? false;
        var wasHideText = wasElement?.HideText ?? false;
        // The media container counts as empty when its active content is hidden. In that case, the
        // settings flag for dynamic links decides whether the new link opens split.
        var wasNone = !Elements.IsActiveContentVisible(MediaElementContainer) &&
            this.DesignationSettings.UseSplitScreenForDynamicLinks;

        // For example, with no earlier linked element, a hidden media container and
        // UseSplitScreenForDynamicLinks set, isSplit is true. An earlier split link also keeps the
        // new link split.
        var isSplit = wasSplitScreen || wasNone;

        // The new linked element carries over the previous element's hide flags and the chosen
        // split state, and shows the panes in the container picked above.
        var replaceChange = await Elements.ReplaceActive(
            MediaElementContainer,
            t => new LinkedMediaElement(
                t,
                container,
                wasHideText,
                wasHideVideo,
                isSplit,
                CanvasContext));
        // The media content is made visible even if it was hidden before, so the new link always
        // appears.
        Elements.SetActiveContentVisible(MediaElementContainer, true);

        UpdateContainerLayouts();
        change = CanvasChange.Create([change, replaceChange], true);
        return change;
    }

    /// <summary>
    /// With no current scene, the index is -1 + 1 = 0. Past the last scene, GetScene returns null
    /// and the result is CanvasChange.None.
    /// </summary>
    public Task<CanvasChange> ShowNextScene(bool doNotAutoPlay = false) => 
        ShowScene((CurrentScene?.Index ?? -1) + 1, doNotAutoPlay);

    public async Task<CanvasChange> ShowPreviousSceneOrRestartCurrent(bool doNotAutoPlay = false)
    {
        var scene = CurrentScene;
        if (scene is null)
            return CanvasChange.None;

        // Any AudiovisualDrawing under the canvas counts as audiovisual content. With such content
        // and more than one second played, or on scene 0, the current scene restarts instead of
        // going back. For example, at 5 s into scene 3 with video, it seeks to zero; at 0.5 s, it
        // shows scene 2.
        var hasDeposition = this.Children.DescendantMediaDrawings.OfType<AudiovisualDrawing>().Any();
        var isFirstSecond = scene.Timeline.Position <= TimeSpan.FromSeconds(1);
        if ((hasDeposition && !isFirstSecond) || scene.Index == 0)
        {
            await scene.Timeline.Seek(TimeSpan.Zero);
            return CanvasChange.None;
        }

        return await ShowScene(scene.Index - 1, doNotAutoPlay);
    }
    
    /// <summary>
    /// Unlike the method above, this always moves back. At scene 0, GetScene clamps the index -1 to
    /// 0.
    /// </summary>
    public async Task<CanvasChange> ShowPreviousScene(bool doNotAutoPlay = false)
    {
        var scene = CurrentScene;
        if (scene is null)
            return CanvasChange.None;

        return await ShowScene(scene.Index - 1, doNotAutoPlay);
    }

    /// <summary>
    /// The current scene's playback state serves as the prior state, so a running scene keeps
    /// running when content rules allow it.
    /// </summary>
    public Task AutoPlay() => AutoPlay(CurrentScene?.Timeline.PlaybackState);

    public async Task<CanvasChange> ShowScene(int index, bool doNotAutoPlay = false)
    {
        var scene = await GetScene(index);
        if (scene is null)
            return CanvasChange.None;
        
        // The state is captured before the swap, because ChangeScene pauses the outgoing timeline
        // and replaces CurrentScene.
        var priorState = CurrentScene?.Timeline.PlaybackState;

        var change = await ChangeScene(scene);

        if (!doNotAutoPlay)
        {
            // Autoplay
            var autoPlay = await AutoPlay(priorState);
            // When AutoPlay jumped on to a further scene, that change is returned in place of this
            // one.
            if (autoPlay.HasChanges)
            {
                // In case we chain back here...
                return autoPlay;
            }
        }
            
        return change;
    }

    /// <summary>
    /// The state is chosen in this order: audiovisual content, then deposition content, then
    /// neither. In the first two branches, a prior running state is kept. Otherwise, the matching
    /// auto-start flag decides. With neither kind of content, AutoStartWaitTimers decides
    /// regardless of the prior state. For example, with audiovisual content, a paused prior state
    /// and AutoStartAudiovisuals set, the state is Playing.
    /// </summary>
    protected async Task<CanvasChange> AutoPlay(IPlaybackState? priorState)
    {
        var scene = CurrentScene;
        if (scene is null)
            return CanvasChange.None;

        // With no prior state, the scene starts paused unless a branch below changes it.
        var thisState = priorState ?? PlaybackState.Paused();
        // hasDeposition comes from HasAudiovisualContent and hasDesignation from
        // HasDepositionContent; the branches use them as named here.
        var hasDeposition = this.HasAudiovisualContent();
        var hasDesignation = this.HasDepositionContent();
        if (hasDeposition && priorState?.IsRunning != true)
        {
            thisState = AutoStartAudiovisuals ? 
                PlaybackState.Playing() : 
                PlaybackState.Paused();
        }
        else if (hasDesignation && priorState?.IsRunning != true)
        {
            thisState = AutoStartDesignations ? 
                PlaybackState.Playing() : 
                PlaybackState.Paused();
        }
        else if (!hasDeposition && !hasDesignation)
        {
            thisState = AutoStartWaitTimers ?
                PlaybackState.Playing() :
                PlaybackState.Paused();
        }
            
        // A cue range of 100 ms or less, in an auto-advance scene that would run, is skipped at
        // once. ShowNextScene comes back into AutoPlay, so a run of such short scenes is passed
        // through until one lasts longer or none is left.
        if (scene.Timeline.CueRange.Duration <= TimeSpan.FromMilliseconds(100) &&
            thisState.IsRunning && scene.IsAutoAdvance)
        {
            // Auto advance is a bad state to leave the scene timeline in,
            // so the next scene is shown right away.
            return await ShowNextScene();
        }
        
        // The chosen state is applied to the scene timeline that ChangeScene left paused.
        await scene.Timeline.SetPlaybackState(thisState);
        return CanvasChange.None;
    }
    
    /// <summary>
    /// Copies this canvas' content to another canvas.
    /// </summary>
    /// <param name="destination">The destination canvas.</param>
    /// <param name="doNotIncludeChildren">Whether to skip children. This will also
    /// exclude elements if <see cref="Canvas"/>.</param>
    /// <param name="doNotCopyMedia">Whether to skip media. This has no effect
    /// when <see cref="Canvas"/>.</param>
    /// <param name="copyPlatformInstanceReference">Indicates whether to copy platform
    /// instances as references.</param>
    public override void CopyTo(
        CanvasDrawing destination,
        bool doNotIncludeChildren,
        bool doNotCopyMedia,
        bool copyPlatformInstanceReference,
        bool deepCopy)
    {
        // Children are never copied by the base class here. For a ScriptCanvas destination, the
        // containers are copied one by one below; for any other destination, no children are
        // copied.
        base.CopyTo(
            destination,
            doNotIncludeChildren: true,
            doNotCopyMedia: doNotCopyMedia,
            copyPlatformInstanceReference: copyPlatformInstanceReference,
            deepCopy: deepCopy);
        
        if (destination is ScriptCanvas scriptCanvas)
        {
            scriptCanvas.AutoStartWaitTimers = this.AutoStartWaitTimers;
            scriptCanvas.AutoStartAudiovisuals = this.AutoStartAudiovisuals;
            scriptCanvas.AutoStartDesignations = this.AutoStartDesignations;
            scriptCanvas.HideAllLinks = this.HideAllLinks;
            // The destination shares this canvas's scene instance. Through the setter, it also
            // subscribes its own handlers to that scene's Ended and position events.
            scriptCanvas.CurrentScene = this.CurrentScene;

            if (!doNotIncludeChildren)
            {
                // Only the media, video and text containers are copied. The timeline container
                // stays as the destination's constructor built it.
                MediaElementContainer.CopyTo(scriptCanvas.MediaElementContainer, deepCopy);
                VideoElementContainer.CopyTo(scriptCanvas.VideoElementContainer, deepCopy);
                TextElementContainer.CopyTo(scriptCanvas.TextElementContainer, deepCopy);
            }
        }
    }

    /// <summary>
    /// Clone the drawing without copying children, drawn flag, remote links, or
    /// maintaining id.
    /// </summary>
    /// <returns>A clone of the drawing.</returns>
    public override CanvasDrawing CloneEmpty()
        => new ScriptCanvas(this.Script, CanvasContext, DesignationSettings);
    #endregion

    #region Methods

    /// <summary>
    /// Create the child list for this drawing.
    /// </summary>
    /// <returns>The child list.</returns>
    protected override DrawingChildList CreateChildList() => new DrawingChildList(this);

    /// <summary>
    /// Change the current scene.
    /// </summary>
    /// <param name="scene">The scene to load.</param>
    protected async Task<CanvasChange> ChangeScene(MediaAnimation? scene)
    {
        // The load runs in stages: hold a reference and the case context, claim the change under
        // SyncLock, pause the outgoing timeline, load the scene, unload the outgoing scene, swap
        // it in, seek the script timeline, and position the elements. Cancellation is checked
        // between stages, so a newer ChangeScene cuts this one short.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        IDisposable? held = null;
        ICaseContext? dc = null;
        try
        {
            // A null scene is a request to unload and needs neither hold. A non-null scene is
            // dropped unless both holds succeed, and both are released in the outer finally.
            if (scene != null && 
                !TryHoldReferenceIfAny(out held))
            {
                Log.Info(
                    $"Scene not loaded: {scene.Record.GetLabel()} (no refs)");
                return CanvasChange.None;
            }
            if (scene != null &&
                !CanvasContext.Case.TryHold(out dc))
            {
                Log.Info(
                    $"Scene not loaded: {scene.Record.GetLabel()} (no case)");
                return CanvasChange.None;
            }

            IMediaAnimation? previousScene = default;
            ITimeline? previousTimeline = default;
            var cancellationToken = CancellationToken.None;
            try
            {
                using (TimedLocker.Lock(this.SyncLock))
                {
                    previousScene = this.CurrentScene;
                    previousTimeline = previousScene?.Timeline;
                    // Asking for the scene that is already current or pending does nothing, so a
                    // repeated request during a load does not restart it.
                    if (scene == previousScene ||
                        scene != null && scene == this.PendingScene)
                    {
                        Log.Info(
                            $"Scene not loaded: '{scene?.Record.GetLabel()}' " +
                            $"(already current or pending)");
                        return CanvasChange.None;
                    }
                    
                    try
                    {
                        // Cancelling the previous source stops an earlier ChangeScene still
                        // awaiting, and cancels its scene.Load token. ObjectDisposedException is
                        // ignored because CleanUp can dispose the same source.
                        this._sceneChangeCancellationTokenSource?.Cancel();
                        this._sceneChangeCancellationTokenSource?.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                        // ignored
                    }

                    this._sceneChangeCancellationTokenSource = null;

                    // A null scene returns here after the previous source is cleared, and the
                    // finally block below then unloads everything.
                    if (scene == null)
                    {
                        Log.Info($"Scene not loaded. (none)");
                        return CanvasChange.None;
                    }
                    
                    // This token marks this call as the newest change. It is cancelled when
                    // another ChangeScene or CleanUp starts.
                    var cts = new CancellationTokenSource();
                    cancellationToken = cts.Token;
                    this._sceneChangeCancellationTokenSource = cts;
                    this.PendingScene = scene;
                }
            }
            finally
            {
                // This runs even on the early returns above. For a null scene, it pauses and
                // unloads the current scene and clears both CurrentScene and PendingScene. For a
                // non-null scene, it does nothing.
                if (scene is null)
                {
                    if (previousTimeline is not null)
                        await previousTimeline.Pause();
                    if (previousScene is not null)
                        await previousScene.Unload();
                    
                    this.CurrentScene = null;
                    this.PendingScene = null;
                }
            }
            
            // The outgoing timeline is paused before the new scene loads, so the two never play at
            // the same time.
            if (previousTimeline is not null)
                await previousTimeline.Pause();
            
            // A snapshot of the outgoing state is taken for the CanvasChange returned at the end.
            // The index is -1 when there was no scene.
            var previousIndex = previousScene?.Index ?? -1;
            var previousPosition = previousScene?.SceneTimeline.Position ?? TimeSpan.Zero;
            var previousIsTextVisible = this.TextElementContainer.IsVisible;
            var previousTextLayout = this.TextLayout.ToDataObject();
            var previousMediaLayout = this.MediaLayout.ToDataObject();
            var previousVideoLayout = this.VideoLayout.ToDataObject();
            var previousMedia = Elements.GetActiveElement(MediaElementContainer);

            // An interim clockless timeline keeps the previous total range and position visible
            // while the new scene loads. It is replaced by the scene's own SceneTimeline below.
            this.SceneTimeline = new Timeline(
                hasOwnClock: false,
                range: previousTimeline?.TotalRange,
                position: previousTimeline?.Position);

            OffsetTimeline? timelineToLoadingScene = null;

            // For performance reasons, we collect before swap.
            // We want to try to keep the main thread flow as clean as possible.
            GC.Collect();

            // Element list notifications are suspended for the removal, the swap and the seek, so
            // listeners do not see the half-swapped state.
            using (Elements.BeginNotifySuspensionScope(false))
            {
                // The flag is set when the outgoing timeline was running before its pause, and the
                // OR keeps any true value that an earlier preload already set.
                scene.DidAutoAdvanceTo |= previousTimeline?.PreviousPlaybackState.IsRunning ?? false;
                await scene.Load(
                    dc,
                    cancellationToken);

                // Designation scenes keep the linked media from the previous scene; any other
                // scene drops it before it is shown.
                if (scene is not DesignationAnimation)
                {
                    // Items created by links on the PREVIOUS scene.
                    await this.Elements.Remove(
                        this.MediaElementContainer,
                        e => e is LinkedMediaElement,
                        false);
                }

                // If a newer change cancelled this one during Load, the method returns before
                // touching CurrentScene, leaving the swap to the newer call.
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Info($"Scene not loaded: '{scene?.Record.GetLabel()}' (cancelled [1])");
                    return CanvasChange.None;
                }
                
                // Share the timeline between the two.
                timelineToLoadingScene = scene.SceneTimeline;

                // The outgoing scene is no longer running when the incoming scene
                // loads.
                if (previousScene is not null)
                    await previousScene.Unload();

                // PendingScene is cleared before the swap, so the guard above no longer treats
                // this scene as pending once it is current.
                this.PendingScene = null;

                using (this.BeginNotifySuspensionScope(false))
                {
                    // The scene, the canvas and the property all use the same timeline object.
                    // Setting CurrentScene moves the event subscriptions and raises SceneChanged.
                    scene.Timeline = timelineToLoadingScene;
                    this.SceneTimeline = timelineToLoadingScene;
                    this.CurrentScene = scene;
                }
                
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Info($"Scene not loaded: '{scene?.Record.GetLabel()}' (cancelled [2])");
                    return CanvasChange.None;
                }
                
                // Seek the script timeline to the start of the scene.
                await ScriptTimeline.Seek(
                    scene.Range.Begin);
            }
            
            // Positioning the element list at the scene's start selects each container's active
            // element. Only after that can the layouts be computed from them.
            this.Elements.SetPosition(scene.Range.Begin);
            this.UpdateContainerLayouts();

            if (cancellationToken.IsCancellationRequested)
            {
                Log.Info($"Scene not loaded: '{scene?.Record.GetLabel()}' (cancelled [3])");
                return CanvasChange.None;
            }

            // The canvas is made visible again, because OnSceneEnded may have hidden it at the end
            // of a presented designation script.
            this.IsVisible = true;

            // The new scene is left paused. ShowScene's AutoPlay, or OnSceneEnded, decides whether
            // it runs.
            await timelineToLoadingScene.Pause();
            
            Log.Info($"Scene loaded: '{scene?.Record.GetLabel()}'");

            if (this.DesignationSettings.PrefetchDesignationMedia)
            {
                // Preloading the next index only awaits GetScene. The load itself runs in the
                // background, and GetScene returns null past the last scene, so nothing is
                // prefetched there.
                await PreloadScene(scene.Index + 1, dc);
            }

            if (scene?.Record is TimelineScene s)
            {
                // Selecting the scene in the timeline drawing waits 250 ms on the thread pool, and
                // is skipped if another scene became current in the meantime.
                Task.Run(async () =>
                {
                    await Task.Delay(250);
                    if (this.CurrentScene == scene)
                    {
                        this.FindDescendants<TimelineDrawing>().FirstOrDefault()?.SetSceneSelected(s.DatabaseId);
                    }
                }).HandleFaulted();
            }

            // The first scene loaded into an empty canvas reports no change, since there is no
            // previous state to describe.
            if (previousIndex < 0)
            {
                return CanvasChange.None;
            }
            
            var activeElement = Elements.GetActiveElement(MediaElementContainer);
            
            // The change records the previous index, position, media element, text visibility and
            // the three layouts, alongside the new active media element.
            var change = CanvasChange.Create(
                this,
                previousIndex,
                previousPosition,
                activeElement,
                previousMedia,
                previousIsTextVisible,
                previousMediaLayout,
                previousVideoLayout,
                previousTextLayout);
            return change;
        }
        catch (OperationCanceledException)
        {
            // Cancellation raised from Load or a seek counts as a superseded change and reports no
            // change.
            return CanvasChange.None;
        }
        finally
        {
            // The holds taken at the top are released on every exit path, including the early
            // returns and the cancellation paths.
            sw.Stop();
            held?.Dispose();
            dc?.Dispose();
        }
    }
    
    /// <summary>
    /// Invalidates an existing cache of scenes.
    /// </summary>
    public void InvalidateScenes()
    {
        // After the media provider cache is cleared, the flag makes the next GetScene reload the
        // script's children before building a scene.
        CanvasContext.MediaProvider.ClearCache();
        this.IsScenesInvalidated = true;
    }
    

    /// <summary>
    /// Using the current script, generate timeline entries for scenes with date ranges.
    /// </summary>
    /// <returns>Timeline entries for scenes that have date ranges.</returns>
    private IReadOnlyArray<ITimelineSceneInfo> BuildTimelineEntries()
    {
        // One entry is made for each TimelineScene child, in child order. Other record types are
        // skipped.
        var infos = new List<ITimelineSceneInfo>();
        foreach (var scene in ((IParentRecord) this.Script).Children
                     .OfType<TimelineScene>())
        {
            ITimelineSceneInfo info = scene.GetTimelineInfo();
            infos.Add(info);
        }

        return infos.AsReadOnlyArray();
    }

    private void UpdateTimelineLayout()
    {
    }

    
    /// <summary>
    /// Video and text visibility are settled first, from the defaults and, in designation scenes
    /// only, from the overrides. The timeline band is then stacked at the bottom, text above it,
    /// and video and media in the remaining space. Bounds use normalized coordinates given as left,
    /// top, width and height.
    /// </summary>
    private void UpdateContainerLayouts()
    {
        var videoExtent = this.VideoLayout.Range.NormalizedBounds;
        var textExtent = TextLayout.Range.NormalizedBounds;
        var mediaExtent = MediaLayout.Range.NormalizedBounds;
        var timelineExtent = TimelineLayout.Range.NormalizedBounds;

        var isMediaVisible = Elements.IsActiveContentVisible(
            MediaElementContainer);
        var isTextVisible = Elements.IsActiveContentVisible(
            TextElementContainer);
        var isVideoVisible = Elements.IsActiveContentVisible(
            VideoElementContainer);
        var isTimelineVisible = Elements.IsActiveContentVisible(
            TimelineElementContainer);
        
        var sceneDesignationSettings = DesignationSettings;
        
        var isDesignation = CurrentScene is DesignationAnimation;
        var linkElement = Elements.GetActiveElement(MediaElementContainer) as LinkedMediaElement;
        var linkTextElement = Elements.GetActiveElement(TextElementContainer);
        // Outside designation scenes the overrides are ignored, so hidden or shown follows the
        // default rules alone.
        var hideText = !GetDefaultTextVisibility();
        if (isDesignation && TextVisibilityOverride is not null)
        {
            hideText = TextVisibilityOverride == false;
        }

        var hideVideo = !GetDefaultVideoVisibility();
        var isSplitScreen = linkElement?.SplitScreen ?? false;

        // The split override matters only while a linked element is active. Otherwise, split
        // screen stays false.
        if (linkElement is not null)
        {
            if (this.SplitScreenOverride is not null)
                isSplitScreen = this.SplitScreenOverride.Value;
        }

        if (isDesignation && VideoVisibilityOverride is not null)
        {
            hideVideo = VideoVisibilityOverride == false;
        }

        // The video container is brought into line with hideVideo in both directions, and
        // isVideoVisible follows it for the sizing below.
        if (isVideoVisible)
        {
            if (hideVideo)
            {
                isVideoVisible = false;
                Elements.SetActiveContentVisible(VideoElementContainer, false);
            }
        }
        else
        {
            if (!hideVideo)
            {
                isVideoVisible = true;
                Elements.SetActiveContentVisible(VideoElementContainer, true);
            }
        }

        // With scrolling text disabled in the settings, text is forced hidden whatever the
        // defaults or overrides say.
        if (sceneDesignationSettings.ScrollingTextSettings.IsVisible)
        {
            if (isTextVisible)
            {
                if (hideText)
                {
                    isTextVisible = false;
                    Elements.SetActiveContentVisible(TextElementContainer, false);
                }
            }
            else
            {
                if (!hideText)
                {
                    this.TextElementContainer.IsVisible = true;
                    Elements.SetActiveContentVisible(TextElementContainer, true);
                    isTextVisible = true;
                }
            }
        }
        else
        {
            isTextVisible = false;
            this.TextElementContainer.IsVisible = false;
        }
        
        // Notifications stay suspended until the method returns, including the early return below.
        using var _ = BeginNotifySuspensionScope(true);
        
        var timelineHeight = 0f;
        if (isTimelineVisible)
        {
            // For example, a visible timeline gets the extent (0, 0.71, 1, 0.29), the bottom 29
            // percent of the canvas.
            timelineHeight = 0.29f;
            timelineExtent = new Extent(0, 1 - timelineHeight, 1, timelineHeight);
        }
        if (isTextVisible)
        {
            // Without a scrolling text drawing in the active text element, or without line
            // metrics, the method returns before assigning any bounds, and all four layouts keep
            // their previous values.
            if ((linkTextElement?.Content as ScrollingTextDrawing)?.GetLineMetrics(CanvasContext) is not { } lineMetrics)
                return;
            var lineCount = sceneDesignationSettings.ScrollingTextSettings.LineCount;
            var spacing = sceneDesignationSettings.ScrollingTextSettings.LineSpacing;
            var textHeight = lineCount * spacing;
            // For example, 3 lines at spacing 1.2 give 3.6 line heights. A natural line height of
            // 40 px on a 1080 px canvas gives 40 × 3.6 / 1080 ≈ 0.133, so with no timeline the
            // text extent is (0, 0.867, 1, 0.133). The height is capped at 0.9978.
            var textNormalizedHeight = lineMetrics.NaturalLineHeight * textHeight / CanvasContext.Size.Height;
            var normalizedTextHeight = Math.Min(textNormalizedHeight, 0.9978f);
            textExtent = new Extent(0, 1 - timelineHeight - normalizedTextHeight, 1, normalizedTextHeight);
        }
        if (isVideoVisible)
        {
            // yMax is the bottom edge left for video and media: the top of the text band, or the
            // top of the timeline band when text is hidden.
            var yMax = isTextVisible ? textExtent.Top : (1 - timelineHeight);
            if (isMediaVisible)
            {
                if (isVideoVisible && hideVideo)
                {
                    isVideoVisible = false;
                }
                else
                {
                    // With media also visible, the video becomes an inset whose width and height
                    // both equal the preset's scale factor, at the preset's offset. A middle
                    // position moves up by half the text band, and a bottom position by the whole
                    // band. For example, with the text top at 0.8, a middle position moves up 0.1
                    // and a bottom one 0.2.
                    var scaleFactor = sceneDesignationSettings.VideoSize.ToScaleFactor();
                    var offset = sceneDesignationSettings.VideoPosition.ToNormalizedOffset(sceneDesignationSettings.VideoSize);
                    if (isTextVisible)
                    {
                        if (sceneDesignationSettings.VideoPosition.IsMiddle())
                        {
                            offset = 
                                new Vector(
                                    offset.X, 
                                    offset.Y -  (1f - textExtent.Top) / 2);
                        }
                        if (sceneDesignationSettings.VideoPosition.IsBottom())
                        {
                            offset = 
                                new Vector(
                                    offset.X, 
                                    offset.Y - (1f - textExtent.Top));
                        }
                    }

                    videoExtent = new Extent(
                        offset.X, 
                        offset.Y, 
                        scaleFactor, 
                        scaleFactor);
                }
            }
            else
            {
                // Video alone fills the full width from the top down to yMax.
                videoExtent = new Extent(0, 0, 1, yMax);
            }
        }
        if (isMediaVisible)
        {
            var yMax = isTextVisible ? textExtent.Top : (1 - timelineHeight);
            // In split screen, media takes the side opposite the video. For example, with the
            // video on the left and its right edge at 0.4, media gets (0.4, 0, 0.6, yMax). A
            // position that is neither left nor right leaves the previous media bounds in place.
            if (isVideoVisible && isSplitScreen)
            {
                if (sceneDesignationSettings.VideoPosition.IsRight())
                {
                    mediaExtent = new Extent(0, 0, videoExtent.Left, yMax);
                }
                else if (sceneDesignationSettings.VideoPosition.IsLeft())
                {
                    mediaExtent = new Extent(videoExtent.Right, 0, 1 - videoExtent.Right, yMax);
                }
            }
            else
            {
                // Without a split, media fills the full width down to yMax, underneath any video
                // inset.
                mediaExtent = new Extent(0, 0, 1, yMax);
            }
        }

        // All four bounds are assigned together at the end, under the suspension scope opened
        // above.
        this.TimelineLayout.Range.NormalizedBounds = timelineExtent;
        this.VideoLayout.Range.NormalizedBounds = videoExtent;
        this.TextLayout.Range.NormalizedBounds = textExtent;
        this.MediaLayout.Range.NormalizedBounds = mediaExtent;
        
        this.UpdateTimelineLayout();
    }
    
    /// <summary>
    /// Text is hidden when the settings disable it, when the scene is not a designation, or when
    /// the active video element hides text. When both a linked element and a video element are
    /// active and the video began no later than the link, the link's HideText flag decides instead.
    /// </summary>
    private bool GetDefaultTextVisibility()
    {
        if (DesignationSettings.ScrollingTextSettings.IsVisible == false)
            return false;
        
        var hasScrollingText = CurrentScene is DesignationAnimation;
        var textLinkElement = Elements.GetActiveElement(MediaElementContainer) as LinkedMediaElement;
        var textVideoElement = Elements.GetActiveElement(VideoElementContainer) as MediaElement;

        var hasLinkElement = textLinkElement is not null;
        var hasVideoElement = textVideoElement is not null;
        
        var isHidden = !hasScrollingText || textVideoElement?.HideText == true;
        // For example, a video starting at 10 s and a link at 20 s with HideText set hide the
        // text. With the link at 5 s, only the video's flag counts.
        if (hasLinkElement && hasVideoElement && !isHidden && textVideoElement!.Begin <= textLinkElement!.Begin)
            isHidden = textLinkElement.HideText;

        return !isHidden;
    }
    
    /// <summary>
    /// Video shows by default only in a designation scene whose video container has an active
    /// MediaElement that does not hide video. It also requires that the active linked element does
    /// not hide video, and that a LinkElement which is not unlinked is not combined with the
    /// Invisible video size preset.
    /// </summary>
    private bool GetDefaultVideoVisibility()
    {
        var designationSettings = DesignationSettings;
        var linkElement = Elements.GetActiveElement(MediaElementContainer) as LinkedMediaElement;
        LinkElement? linkElementAsLink = linkElement as LinkElement; 
        var isHidingLinkVideo = linkElementAsLink is { Unlink: false } && designationSettings.VideoSize == VideoSizePreset.Invisible;
        var videoElement = Elements.GetActiveElement(VideoElementContainer) as MediaElement;
        var isHidden = videoElement is not null && videoElement.HideVideo;
        var hasScrollingVideo = CurrentScene is DesignationAnimation;
        var showVideo = 
            hasScrollingVideo &&
                 Elements.GetActiveElement(VideoElementContainer) is MediaElement &&
                 // For the video
                 linkElement?.HideVideo != true &&
                 // For the link
                 !isHidingLinkVideo;
        return showVideo && !isHidden;
    }
    
    #endregion

    #region Scene Events

    private void HandleSceneTimelinePositionChanged(
        object sender, 
        ValueChangeEventArgs<TimeSpan> e)
    {
        // The sender is cast directly; the handler is attached only to CurrentScene in its setter.
        var scene = (MediaAnimation) sender;
        // Script position is the scene's start plus the scene's own position. For example, a scene
        // beginning at 30 s at position 4 s seeks the script to 34 s.
        var totalPosition = scene.Range.Begin + e.Value;
        ScriptTimeline.Seek(totalPosition).HandleFaulted();
        
        // Layouts are recomputed only when moving the element list changed something, such as a
        // new active element.
        if(Elements.SetPosition(totalPosition))
            UpdateContainerLayouts();
    }

    private void HandleSceneEnded(object? sender, EventArgs e)
    {
        // Scene end handling is asynchronous. HandleFaulted receives its task, since an event
        // handler cannot await it.
        OnSceneEnded((MediaAnimation) sender!).HandleFaulted();
    }

    private void HandleContainerChanged(object? sender, EventArgs e) =>
        UpdateContainerLayouts();
    
    protected async Task OnSceneEnded(
        MediaAnimation scene)
    {
        // The ended scene is paused before any hold, so it stops even when the reference check
        // below fails.
        await scene.Timeline.Pause();
        var held = default(IDisposable);
        try
        {
            Log.Info($"Scene ended (AA={scene.IsAutoAdvance}): {scene.Record.GetLabel()}");

            if (TryHoldReferenceIfAny(out held) == false)
                return;
            
            // The last scene is decided against the script's child count; the next scene is loaded
            // only for an auto-advance scene.
            var isLast = scene.Index == Script.ChildCount - 1;
            var hasNext = !isLast;
            if (hasNext && scene.IsAutoAdvance)
            {
                var next = await GetScene(scene.Index + 1);
                if (next is not null)
                {
                    var previousState = scene.Timeline.PreviousPlaybackState;
                    // A previous state that was not running is replaced by Playing, so an
                    // auto-advanced next scene always starts running.
                    if (!previousState.IsRunning)
                        previousState = PlaybackState.Playing();
                    await ChangeScene(next);
                    await next.Timeline.SetPlaybackState(previousState);
                }
            }

            Log.Info("Script ended: " + Script.GetLabel());
            
            // At the end of the last scene, a presented designation script blanks the canvas when
            // the settings ask for it. ChangeScene makes the canvas visible again on the next
            // load.
            if (isLast)
            {
                if (CanvasContext is IPresentationContext p &&
                    p.IsPresenting &&
                    Script is DesignationScript &&
                    DesignationSettings.BlankScreenWhenPresentedDesignationCompletes)
                {
                    this.IsVisible = false;
                }
            }
        }
        finally
        {
            held?.Dispose();
        }
    }

    #endregion
    
    #region Timeline Script (Virtual Timeline) Events

    /// <summary>
    /// An invalid date range becomes a 24-hour window around the current time, and an empty one is
    /// widened by 12 hours on each side. Padding then depends on the number of scenes with valid
    /// ranges: 2 scenes get 30 percent left and 50 percent right, 3 or more get 10 and 30 percent,
    /// and fewer get none. For example, 10 days with 3 scenes gain 1 day before and 3 days after.
    /// </summary>
    void UpdateTimelineScriptVisibleRange()
    {
        if (this.Script is not TimelineScript tScript)
            return;
        
        var dateRange = tScript.GetDateRange();
        if (!dateRange.IsValid)
        {
            var offset = TimeSpan.FromHours(12);
            var middle = DateTime.Now;
            dateRange = new DateTimeRange(middle - offset, middle + offset);
        }
        else if (dateRange.IsEmpty)
        {
            // There is a suffix padding in the implementation. We need a
            // minimum range that we can work with, so extend the range both
            // ways.
            var offset = TimeSpan.FromHours(12);
            dateRange = new DateTimeRange(dateRange.Begin - offset, dateRange.End + offset);
        }
        
        // Null children are counted as invalid through the null-conditional check.
        var validScenesCount = tScript.Children.Count(s => s?.GetDateRange().IsValid == true);
        var leftPaddingFactor = 0d;
        var rightPaddingFactor = 0d;
        if (validScenesCount > 1)
        {
            if (validScenesCount == 2)
            {
                leftPaddingFactor = 0.3;
                rightPaddingFactor = 0.5;
            }
            else
            {
                leftPaddingFactor = 0.1;
                rightPaddingFactor = 0.3;
            }
        }
        
        var rangeSeconds = dateRange.Duration.TotalSeconds;
        var leftPadding = TimeSpan.FromSeconds(rangeSeconds * leftPaddingFactor);
        var rightPadding = TimeSpan.FromSeconds(rangeSeconds * rightPaddingFactor);
        dateRange = new DateTimeRange(dateRange.Begin - leftPadding, dateRange.End + rightPadding);
        
        this.TimelineDrawing!.SetVisibleRange(dateRange);
    }

    #endregion
    #region Scene Methods

    /// <summary>
    /// The scene is built from the script's child records, and the result is null when no reference
    /// or case context can be held or the index is past the end. The loop runs over every record,
    /// so the script timeline length is set on each successful call.
    /// </summary>
    async Task <MediaAnimation?> GetScene(int index, bool doNotCheckPreloaded = false)
    {
        var held = default(IDisposable);
        try
        {
            if (!TryHoldReferenceIfAny(out held))
                return null;
            
            // Children should be loaded...
            var records = ((IParentRecord) Script).Children.ToReadOnly<ISceneRecord>();
            if (!CanvasContext.Case.TryHold(out var dc))
                return null;

            using (dc)
            {
                // Records are reloaded when none are loaded or the cache was invalidated. Loading
                // covers the script's children, then the children of every scene attachment that
                // is an IL1Media.
                if (records.Count == 0 || IsScenesInvalidated)
                {
                    using (var repo = await dc.Repository.OpenRead())
                    {
                        await repo.LoadChildren(Script.AsReadOnlyArrayOf<IScriptRecord>());

                        records = ((IParentRecord) Script).Children.ToReadOnly<ISceneRecord>();
                        var designations = records
                            .Select(r => r.Attachment)
                            .OfType<IL1Media>()
                            .ToReadOnly();
                        await repo.LoadChildren(designations);
                    }

                    // A timeline script's visible range and entries are rebuilt from the reloaded
                    // scenes.
                    if (this.TimelineDrawing is not null)
                    {
                        UpdateTimelineScriptVisibleRange();
                        this.TimelineDrawing.Entries.SetItems(BuildTimelineEntries());
                    }
                    
                    IsScenesInvalidated = false;
                }
            }

            // An index past the end returns null, and a negative one is clamped to 0. With no
            // records, any index of 0 or more returns null before Constrain is given an upper
            // bound of -1.
            if (index >= records.Count)
                return null;
            index = index.Constrain(0, records.Count - 1);

            var position = TimeSpan.Zero;
            var i = 0;
            MediaAnimation? scene = null;
            foreach (var record in records)
            {
                // Durations under 0.25 s count as 0.25 s. For example, durations of 10 s, 0 s and
                // 5 s put the third scene at 10.25 to 15.25 s.
                var dur = record.Duration.Constrain(
                    TimeSpan.FromSeconds(0.25),
                    TimeSpan.MaxValue);
                var sceneDuration = dur;

                if (i == index)
                {
                    // The finished preload is taken out under the lock, so only one caller can
                    // receive it. A preload for a different index is unloaded. A preload still
                    // loading is reused when its index matches and is left in PreloadingScene.
                    if (!doNotCheckPreloaded)
                    {
                        MediaAnimation? preloaded = null;
                        using (TimedLocker.Lock(this.SyncLock))
                        {
                            preloaded = PreloadedScene;
                            PreloadedScene = null;
                        }
                        
                        if (preloaded?.Index == index)
                        {
                            scene = preloaded;
                        }
                        else if (preloaded is not null)
                        {
                            // If there is a preloaded scene that is not the one we want,
                            // unload it.
                            await preloaded.Unload();
                        }
                        
                        using (TimedLocker.Lock(this.SyncLock))
                        {
                            preloaded = PreloadingScene;
                        }
                        
                        if (preloaded?.Index == index)
                        {
                            scene = preloaded;
                        }
                    }
                    
                    if (scene is null)
                    {
                        var cueRange = new TimeRange(position, position + sceneDuration);
                        // The { } pattern matches any non-null record. An attachment that is a
                        // Designation yields a DesignationAnimation, and any other attachment
                        // yields a plain MediaAnimation. A null record throws.
                        scene = record switch
                        {
                            { } isRecord => 
                                record.Attachment is Designation isDesignation
                                    ? new DesignationAnimation(isRecord, isDesignation, cueRange, index, this)
                                    : new MediaAnimation(isRecord, cueRange, index, this),
                            _ => 
                                throw new ArgumentException("Unknown scene record type.")
                        };
                    }
                }
                
                // The position advances for every record, not only up to the index, so the final
                // value is the script's total length.
                position += sceneDuration;
                ++i;
            }

            // The script timeline's offset and cue range are set to zero through the sum of all
            // scene durations.
            this.ScriptTimelineInternal.SetOffset(TimeSpan.Zero, position);
            this.ScriptTimelineInternal.CueRange = new TimeRange(TimeSpan.Zero, position);
            return scene;
        }
        finally
        {
            held?.Dispose();
        }
    }
    
    /// <summary>
    /// Set by InvalidateScenes and cleared by GetScene once the records are reloaded.
    /// </summary>
    private bool IsScenesInvalidated { get; set; }
    private OffsetTimeline ScriptTimelineInternal { get; }

    /// <summary>
    /// A scene whose background load is still running. GetScene may return it for a matching index,
    /// and CleanUp unloads it.
    /// </summary>
    MediaAnimation? PreloadingScene { get; set; } = default;

    /// <summary>
    /// A fully loaded prefetch waiting for GetScene. A newer prefetch replaces it and unloads the
    /// older one.
    /// </summary>
    MediaAnimation? PreloadedScene { get; set; } = default;

    /// <summary>
    /// The case context held from the first reference until the last. It is set only when TryHold
    /// succeeds.
    /// </summary>
    private ICaseContext? CaseContext { get; set; }

    /// <summary>
    /// doNotCheckPreloaded makes GetScene build a fresh scene without taking the current preload.
    /// The earlier preload source is cancelled and the scene is recorded as PreloadingScene. The
    /// load then runs in the background: after the configured delay, unless that index has become
    /// pending or current, the scene is loaded and promoted to PreloadedScene.
    /// </summary>
    protected async Task PreloadScene(int index, ICaseContext caseContext)
    {
        var delay = DesignationSettings.PrefetchDelay;
        
        var prefetch = await GetScene(index, doNotCheckPreloaded: true);
        if (prefetch is not null)
        {
            var pt = CancellationToken.None;
            using (TimedLocker.Lock(SyncLock))
            {
                try
                {
                    _scenePreloadCancellationTokenSource?.Cancel();
                    _scenePreloadCancellationTokenSource?.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    // ignore, everything is safe and handled
                }

                var cts = new CancellationTokenSource();
                _scenePreloadCancellationTokenSource = cts;
                pt = cts.Token;
                PreloadingScene = prefetch;
            }

            Task.Run(async () =>
            {
                try
                {
                    // Let the other prefetch come in.
                    pt.ThrowIfCancellationRequested();
                    // The delay gives a newer prefetch, or a scene change, time to cancel this one
                    // before any media loads.
                    await Task.Delay(delay);
                    if (this.PendingScene?.Index == index || 
                        this.CurrentScene?.Index == index)
                    {
                        return;
                    }
                    
                    // Prefetch non-dependent audiovisual content
                    pt.ThrowIfCancellationRequested();
                    // The prefetch is marked as an auto-advance target when the scene current at
                    // load time auto-advances.
                    prefetch.DidAutoAdvanceTo |= this.CurrentScene?.IsAutoAdvance ?? false;
                    await prefetch.Load(
                        caseContext,
                        pt);
                    pt.ThrowIfCancellationRequested();
                    
                    MediaAnimation? unload = default;
                    using (TimedLocker.Lock(SyncLock))
                    {
                        // The check is repeated under the lock, because a scene change may have
                        // started for this index while Load was running.
                        if (this.PendingScene?.Index == index || 
                            this.CurrentScene?.Index == index)
                        {
                            return;
                        }
                        
                        pt.ThrowIfCancellationRequested();
                        
                        // Another prefetch may have come. Replace it, if so.
                        unload = PreloadedScene;
                        PreloadedScene = prefetch;
                        if (PreloadingScene == prefetch)
                            PreloadingScene = null;
                    }
                    
                    if (unload is not null)
                        await unload.Unload();
                }
                catch (Exception catch_)
                {
                    prefetch.Unload();
                    using (TimedLocker.Lock(SyncLock))
                    {
                        if (PreloadingScene == prefetch)
                            PreloadingScene = null;
                    }
                    if (catch_ is not OperationCanceledException)
                    {
                        Log.Warning("Failed to pre-load media.", LogAspect.Script,
                            catch_.ToString());
                    }
                }
            }).HandleFaulted();
        }
    }

    #endregion

    #region Custom Lifecycle Events

    /// <inheritdoc />
    protected override void OnFirstReferenceAdded(CancellationToken token = default)
    {
        // Script change events are watched only when a case context can be held. The settings
        // event is always subscribed, and both are undone on the last reference.
        base.OnFirstReferenceAdded(token);
        
        if (CanvasContext.Case.TryHold(out var caseContext))
        {
            this.Script.Changed += HandleScriptChanged;
            this.Script.ChildCollectionChanged += HandleScriptChanged;
            CaseContext = caseContext;
        }
        
        DesignationSettings.PresentationSettingsChanged += DesignationSettings_PresentationSettingsChanged;
    }
    
    /// <inheritdoc />
    protected override void OnLastReferenceRemoved()
    {
        // The script subscriptions exist only when a case context was held, so the check on
        // CaseContext mirrors the condition used when subscribing.
        if (CaseContext is not null)
        {
            this.Script.Changed -= HandleScriptChanged;
            this.Script.ChildCollectionChanged -= HandleScriptChanged;
            CaseContext.Dispose();
            CaseContext = null;
        }
        
        DesignationSettings.PresentationSettingsChanged -= DesignationSettings_PresentationSettingsChanged;

        base.OnLastReferenceRemoved();
        
        // CleanUp runs without being awaited after the base teardown, so scenes unload in the
        // background.
        CleanUp().HandleFaulted();
    }
    
    private async Task CleanUp()
    {
        // A null scene makes ChangeScene pause and unload the current scene and clear CurrentScene
        // and PendingScene.
        await ChangeScene(default(MediaAnimation));

        MediaAnimation? released = null;
        MediaAnimation? preloading;
        // Both preload slots are emptied and both sources cancelled under the lock, so a
        // background prefetch finishing later cannot be promoted. The unloads happen after the
        // lock is released.
        using (TimedLocker.Lock(SyncLock))
        {
            released = this.PreloadedScene;
            preloading = this.PreloadingScene;
            this.PreloadedScene = null;
            this.PreloadingScene = null;

            try
            {
                _sceneChangeCancellationTokenSource?.Cancel();
                _sceneChangeCancellationTokenSource?.Dispose();

                _scenePreloadCancellationTokenSource?.Cancel();
                _scenePreloadCancellationTokenSource?.Dispose();

                _sceneChangeCancellationTokenSource = null;
                _scenePreloadCancellationTokenSource = null;
            }
            catch (ObjectDisposedException)
            {
                // ignore - we are cleaning up, which could be called multiple times
                // but idempotency is hard on sources that clean themselves up after cancelling
                // and subsequent multiple cancellations will throw an exception
                // using a thread safe (blocking) context
            }
        }
        
        if (released is not null)
            await released.Unload();
        
        if (preloading is not null)
            await preloading.Unload();

        // The element list is cleared first, then each container's own children.
        await Elements.Clear();
        MediaElementContainer.Clear();
        VideoElementContainer.Clear();
        TextElementContainer.Clear();
    }

    /// <summary>
    /// Any change to the script or its children invalidates the scene cache, so the next GetScene
    /// reloads the records.
    /// </summary>
    private void HandleScriptChanged(object? sender, EventArgs e) => 
        InvalidateScenes();

    /// <summary>
    /// A change in the presentation settings also invalidates the scene cache.
    /// </summary>
    private void DesignationSettings_PresentationSettingsChanged(
        object? sender, 
        System.EventArgs e)
        => InvalidateScenes();

    #endregion

    #region Containers

    /// <summary>
    /// Media container whose child list always contains a MediaContainer. Children is read once in
    /// the constructor; the list built by CreateChildList adds a MediaContainer when it is
    /// constructed.
    /// </summary>
    private class MediaElementContainerInternal : 
        ElementContainer
    {
        public MediaElementContainerInternal(ScriptCanvas owner) : 
            base(owner.CanvasContext)
        {
            this.Owner = owner;
            var _ = Children;
        }

        protected override DrawingChildList CreateChildList() => 
            new MediaElementContainerChildList(
                this);

        public new ScriptCanvas Owner { get; }
        
        public new MediaElementContainerChildList Children =>
            (MediaElementContainerChildList) base.Children;

        public class MediaElementContainerChildList :
            DrawingChildList
        {
            public MediaElementContainerChildList(MediaElementContainerInternal owner) : 
                base(owner)
            {
                // Owner here is the cast base owner, available once the base constructor has run.
                this.Add(new MediaContainer(Owner.CanvasContext));
            }

            protected override sealed void OnBeginChangingOverride(
                ICollectionBuilder<CanvasDrawing> items)
            {
                // After each change batch, a MediaContainer is added back if the batch left none.
                // The owning ScriptCanvas then raises its active pane event.
                base.OnBeginChangingOverride(items);
                if (items.OfType<MediaContainer>().FirstOrDefault() == null)
                    items.Add(new MediaContainer(Owner.CanvasContext));

                Owner.Owner.RaiseActivePaneChanged();
            }
            
            /// <summary>
            /// When several MediaContainers exist, the last one is the one the canvas uses.
            /// </summary>
            public MediaContainer? MediaContainer => 
                this.OfType<MediaContainer>().LastOrDefault();

            public new MediaElementContainerInternal Owner =>
                (MediaElementContainerInternal) base.Owner;
        }
    }

    #endregion
    
    #region Components
    /// <summary>
    /// The canvas exposes the media container held by its media element container.
    /// </summary>
    public override MediaContainer? MediaContainer => 
        ((MediaElementContainerInternal) MediaElementContainer).Children?.MediaContainer;

    #endregion

    #region Model Properties

    /// <summary>
    /// Gets the layout of the video container.
    /// </summary>
    public RangeLayout VideoLayout { get; } = new RangeLayout();

    /// <summary>
    /// Gets the layout of the timeline container.
    /// </summary>
    public RangeLayout TimelineLayout { get; } = new RangeLayout();

    /// <summary>
    /// Gets the layout of the text container.
    /// </summary>
    public RangeLayout TextLayout { get; } = new RangeLayout();

    /// <summary>
    /// Gets the layout of the media container.
    /// </summary>
    public RangeLayout MediaLayout { get; } = new RangeLayout();

    /// <summary>
    /// If this scene is ended at its current position.
    /// </summary>
    public bool IsSceneEnded => 
        SceneTimeline.IsPaused &&
        SceneTimeline.Position.IsEquivalent(
            SceneTimeline.CueRange.End, 15);

    /// <summary>
    /// Settings shared with clones and CloneEmpty; they are fixed for the canvas's lifetime.
    /// </summary>
    public DesignationSettings DesignationSettings { get; }
    
    /// <summary>
    /// Whether to automatically start timers.
    /// </summary>
    /// <remarks>
    /// Wait timers always wait for user input or other media stoppage, prior to starting each frame.
    /// If this setting is enabled, then it will automatically "press" play as soon as the scene enters
    /// the canvas for presentation, according to the designation/canvas context...
    /// </remarks>
    public bool AutoStartWaitTimers { get; set; }
    
    /// <summary>
    /// Whether to automatically start audiovisuals.
    /// </summary>
    public bool AutoStartAudiovisuals { get; set; }
    
    /// <summary>
    /// Whether to automatically start designations.
    /// </summary>
    public bool AutoStartDesignations { get; set; }
    
    /// <summary>
    /// Whether to hide any linked media, designated or otherwise.
    /// </summary>
    public bool HideAllLinks { get; set; }
    
    /// <summary>
    /// Created only in the constructor, and only for a TimelineScript. It is null for every other
    /// script.
    /// </summary>
    public TimelineDrawing? TimelineDrawing { get; }

    /// <summary>
    /// Gets the current scene range, relative to the composite script timeline (scene=0).
    /// </summary>
    public TimeRange CurrentSceneRange => CurrentScene?.Range ?? TimeRange.Empty;

    /// <summary>
    /// Designation state specific to presenter or program/output.
    /// </summary>
    private bool? TextVisibilityOverride { get; set; }
    
    /// <summary>
    /// Set by ToggleVideo. Null means the default video visibility applies, and a value is honoured
    /// only in designation scenes.
    /// </summary>
    private bool? VideoVisibilityOverride { get; set; }
    
    /// <summary>
    /// Set by SetLinkedSplitScreen. Null means the active linked element's SplitScreen flag
    /// decides.
    /// </summary>
    private bool? SplitScreenOverride { get; set; }
    
    /// <summary>
    /// Gets the animation that is currently being loaded.
    /// </summary>
    public IMediaAnimation? PendingScene { get; set; }

    /// <summary>
    /// Gets the animation that has been loaded.
    /// </summary>
    public IMediaAnimation? CurrentScene
    {
        get => _currentScene;
        private set
        {
            IMediaAnimation? previous = default;
            // SetProperty returns false when the value is unchanged, which skips the
            // resubscription and the notifications.
            if (!this.Notifier.SetProperty(
                    ref _currentScene, 
                    value, 
                    ref previous))
                return;
            
            // Events move from the old scene to the new one, so only the current scene drives
            // position sync and end handling.
            if (previous is not null)
            {
                previous.Ended -= HandleSceneEnded;
                previous.TimelinePositionChanged -= HandleSceneTimelinePositionChanged;
            }
            
            if (value is not null)
            {
                value.Ended += HandleSceneEnded;
                value.TimelinePositionChanged += HandleSceneTimelinePositionChanged;
            }

            // SceneChanged is raised before the property notifications for CurrentSceneRange and
            // CurrentScene.
            this.Notifier.RaiseEvent(SceneChanged);
            this.OnPropertyChanged(nameof(this.CurrentSceneRange));
            this.OnPropertyChanged(nameof(CurrentScene));
            this.OnPropertyChanged(nameof(this.CurrentScene));
        }
    }

    /// <summary>
    /// Gets the elements within the canvas.
    /// </summary>
    public ScriptElementList Elements { get; }
    
    /// <summary>
    /// Gets the media element container.
    /// </summary>
    public ElementContainer MediaElementContainer { get; }
    
    /// <summary>
    /// Gets the video element container.
    /// </summary>
    public ElementContainer VideoElementContainer { get; }

    /// <summary>
    /// Gets the text element container.
    /// </summary>
    public ElementContainer TextElementContainer { get; }
    
    /// <summary>
    /// Gets the timeline element container.
    /// </summary>
    public ElementContainer TimelineElementContainer { get; }
    
    /// <summary>
    /// Gets whether the canvas timeline is empty.
    /// </summary>
    public bool IsEmpty => this.Timeline.IsEmpty;
    
    /// <summary>
    /// Gets the show script recordset.
    /// </summary>
    public IScriptRecord Script { get; }
    
    /// <summary>
    /// Gets the timeline of the whole script.
    /// </summary>
    public ITimeline ScriptTimeline => ScriptTimelineInternal;
    
    /// <summary>
    /// Gets or sets the timeline of the current scene.
    /// </summary>
    public ITimeline SceneTimeline
    {
        // A null backing field reads as Timeline.Empty, so callers such as IsSceneEnded and
        // CloneWithReference always get a timeline.
        get => _sceneTimeline ?? OblaRo.Drawing.Animation.Timeline.Empty;
        set
        {
            ITimeline? previous = default;
            if (!this.Notifier.SetProperty(ref _sceneTimeline, value, ref previous))
                return;
            
            // A change also notifies Timeline, since listeners of that property follow the scene
            // timeline.
            this.OnPropertyChanged(nameof(Timeline));
            this.OnPropertyChanged(nameof(SceneTimeline));
        }
    }

    #endregion
}
