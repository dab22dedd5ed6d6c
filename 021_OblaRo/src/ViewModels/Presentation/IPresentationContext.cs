using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Graphics.Composition;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using OblaRo.Services;

namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// Represents a context for presentation viewmodels.
/// </summary>
public interface IPresentationContext : ICanvasViewModelContext
    , IHasDispatcher
{
    /// <summary>
    /// Raised when the displays list changes.
    /// </summary>
    event EventHandler<CollectionChangeEventArgs<IPresentationDisplayViewModelBase>> DisplaysChanged;

    /// <summary>
    /// Adds another floating presentation display.
    /// </summary>
    void AddFloatingDisplay();

    /// <summary>
    /// Clears drawing selection from all viewmodels.
    /// </summary>
    void ClearDrawingSelection();

    /// <summary>
    /// Clears all items from the screen.
    /// </summary>
    /// <returns>Returns an awaitable task.</returns>
    Task ClearAll();

    /// <summary>
    /// Starts presentation.
    /// </summary>
    /// <param name="playListMode">
    /// Specifies whether go on air is being requested?
    /// </param>
    /// <returns>Returns an awaitable task.</returns>
    Task StartPresenting(Boolean playListMode = false);

    /// <summary>
    /// Stops presentation.
    /// </summary>
    /// <returns>Returns an awaitable task.</returns>
    Task StopPresenting();

    /// <summary>
    /// Stops render loops on all displays without altering
    /// presentation mode or clearing content.
    /// </summary>
    Task StopRenderLoops();

    /// <summary>
    /// Saves the recent displays.
    /// </summary>
    void SaveRecentDisplays();

    /// <summary>
    /// Adds the specified records to a notebook.
    /// </summary>
    /// <param name="records">Records to add.</param>
    /// <returns>Returns an awaitable yielding the notebooks added to.</returns>
    Task<IReadOnlyArray<Notebook>> AddToTargetNotebook(IReadOnlyArray<IMediaRecord> records);

    /// <summary>
    /// Identifies the composition with the specified record.
    /// </summary>
    /// <param name="composition">Composition being identified.</param>
    /// <param name="record">Specifies the record.</param>
    void IdentifyPresented(Composition composition, IMediaRecord record);

    /// <summary>
    /// Gets a task that completes when all pending annotation saves are done.
    /// </summary>
    Task PendingAnnotationSave { get; }

    /// <summary>
    /// Tracks an in-flight annotation save that must complete before
    /// playlist advance. Dispose to release.
    /// </summary>
    IDisposable BeginAnnotationSave();

    /// <summary>
    /// Gets whether the specified records can be sent to master case.
    /// </summary>
    /// <param name="records">Specifies records.</param>
    /// <returns>Returns an awaitable yielding result.</returns>
    Task<Boolean> CanPublish(IReadOnlyList<IMediaRecord> records);

    /// <summary>
    /// Gets whether the specified media can be sent to master case.
    /// </summary>
    /// <param name="media">Specifies media records.</param>
    /// <returns>Returns an awaitable yielding result.</returns>
    Task<Boolean> CanPublish(IReadOnlyList<MediaRecordSet> media);

    /// <summary>
    /// Gets whether the specified content can be sent to master case.
    /// </summary>
    /// <param name="content">Specifies media records.</param>
    /// <returns>Returns an awaitable yielding result.</returns>
    Task<Boolean> CanPublish(Composition content);

    /// <summary>
    /// Starts presenting a playlist.
    /// </summary>
    /// <param name="playlist">Specifies playlist.</param>
    /// <param name="script">Specifies script.</param>
    /// <param name="startIndex">Specifies starting index.</param>
    /// <param name="options">Specifies options.</param>
    void StartPresentationPlaylist(Playlist playlist, IScriptRecord script,
        Int32 startIndex = 0, PlaylistComposeOptions? options = null);

    /// <summary>
    /// Stops playlist presentation.
    /// </summary>
    void StopPresentationPlaylist();

    /// <summary>
    /// Stops viewer playlist presentation.
    /// No-op when the presentation host is not backed by a viewer.
    /// </summary>
    void StopViewerPlaylist();

    /// <summary>
    /// Gets the script of the presentation.
    /// When the host is a viewer, returns the viewer's loaded script.
    /// </summary>
    IScriptRecord? PresentationScript { get; }

    /// <summary>
    /// Gets the zero-based presentation scene index; -1 when there is no scene run.
    /// When the host is a viewer, returns the viewer's current scene index.
    /// </summary>
    Int32 PresentationSceneIndex { get; }

    /// <summary>
    /// Raised when the active presentation scene changes.
    /// </summary>
    event EventHandler? PresentationSceneChanged;

    /// <summary>
    /// Tries to get presentation hold progress.
    /// </summary>
    /// <param name="elapsed">On success receive elapsed hold time.</param>
    /// <param name="duration">On success receive hold duration.</param>
    /// <returns>Returns true if the running scene has a time hold configured.</returns>
    Boolean TryGetPresentationSceneHold(out TimeSpan elapsed, out TimeSpan duration);
    
    /// <summary>
    /// Raised when hold progress should be refreshed.
    /// </summary>
    event EventHandler? PresentationSceneHoldChanged;

    /// <summary>
    /// Gets the passive ordered scene chain of the active presentation.
    /// A single-scene presentation returns one scene; an empty collection means
    /// there is nothing to drive. This input list is never mutated.
    /// </summary>
    IReadOnlyList<ISceneRecord> PresentationScenes { get; }

    /// <summary>
    /// Tries to get live presentation progress for display (active scene id and
    /// scene-titled name). Returns false when nothing is presenting or the host
    /// exposes no scene.
    /// </summary>
    /// <param name="clocks">Current global and mode-specific presentation clocks.</param>
    /// <param name="progress">On success receives progress.</param>
    /// <returns>Returns true if progress is available.</returns>
    Boolean TryGetPresentationProgress(ClockSnapshot clocks,
        out ScriptProgress progress);

    /// <summary>
    /// Moves the active viewer presentation scene (previous/next).
    /// </summary>
    void MovePresentationScene(Boolean next);

    /// <summary>
    /// Indicates whether the specified composition host has a scene playlist.
    /// </summary>
    /// <param name="host">Specifies composition host.</param>
    /// <returns>Returns true if a scene playlist is found.</returns>
    Boolean HasScenePlaylist(IPresentationHost host);

    /// <summary>
    /// Tries to move to the previous or next scene; returns whether the active
    /// scene changed.
    /// </summary>
    Boolean TryMoveScene(IPresentationHost host, Boolean next);

    /// <summary>
    /// Tries to get the running script of the specified presentation composition host (viewer/artifact).
    /// </summary>
    /// <param name="host">Specifies composition host.</param>
    /// <param name="script">Receives the script record on success.</param>
    /// <returns>Returns true if the host is running a playlist with a script.</returns>
    Boolean TryGetScenePlaylist(IPresentationHost host,
        [NotNullWhen(true)] out IScriptRecord? script);

    /// <summary>
    /// Tries to show the scene at the specified scene index.
    /// </summary>
    /// <param name="host">Specifies composition host.</param>
    /// <param name="sceneIndex">Specifies zero-based scene index.</param>
    /// <returns>Returns true when the index matched a loaded scene.</returns>
    Boolean TryShowScene(IPresentationHost host, Int32 sceneIndex);

    /// <summary>
    /// Tries to show a scene on the script timeline by scene id.
    /// </summary>
    /// <param name="host">Script timeline presentation host.</param>
    /// <param name="sceneId">Target scene id.</param>
    Boolean TryShowTimelineScene(IPresentationHost host, DatabaseId sceneId);

    /// <summary>
    /// Tries to pan a viewer material band along the time range (content x-range) by the specified
    /// content-unit delta.
    /// </summary>
    /// <param name="host">Application presentation host.</param>
    /// <param name="deltaX">Pan delta in content x units.</param>
    /// <param name="isFinal">Indicates a committed (final) step, recording undo.</param>
    /// <param name="undoService">Specifies undo service.</param>
    /// <param name="action">Specifies user action.</param>
    Boolean TryPanTimelineBand(IPresentationHost host, Single deltaX,
        Boolean isFinal, IUndoService undoService, UserAction action);

    /// <summary>
    /// Tries to zoom a viewer material band around an anchor content x.
    /// </summary>
    /// <param name="host">Application presentation host.</param>
    /// <param name="direction">Wheel-notch count.</param>
    /// <param name="anchorX">Content-space zoom anchor.</param>
    /// <param name="undoService">Specifies undo service.</param>
    /// <param name="action">Specifies user action.</param>
    Boolean TryZoomTimelineBand(IPresentationHost host, Single direction,
        Single anchorX, IUndoService undoService, UserAction action);

    /// <summary>
    /// Moves the live cue step by the specified signed delta. Returns whether
    /// the cue position moved.
    /// </summary>
    Boolean TryCueStep(IPresentationHost host, TimeSpan delta, Boolean resume);

    /// <summary>
    /// Tries to get viewer's current playlist.
    /// </summary>
    /// <param name="playlist">Out receive the playlist.</param>
    /// <param name="script">Out receive the script.</param>
    /// <param name="sceneIndex">Receives 0-based scene index.</param>
    /// <returns>Returns true on success.</returns>
    Boolean TryGetViewerPlaylist([NotNullWhen(true)] out Playlist? playlist,
        [NotNullWhen(true)] out IScriptRecord? script,
        out Int32 sceneIndex);

    /// <summary>
    /// Tries to transfer viewer's current playlist to presentation.
    /// </summary>
    /// <returns>Returns true if playlist was transferred.</returns>
    Task<Boolean> TransferViewerPlaylistToPresentation();


    /// <summary>
    /// Tries to reverse-publish the current selection to the master case.
    /// </summary>
    /// <returns>Returns an awaitable operation.</returns>
    Task<Boolean> TryReversePublish();

    /// <summary>
    /// Tries to link the specified record to the active viewer content.
    /// </summary>
    /// <param name="host">Active viewer presentation host to link onto.</param>
    /// <param name="record">Specifies record.</param>
    /// <param name="caseContext">The media's case context.</param>
    /// <param name="undoService">Specifies undo service.</param>
    /// <param name="action">Specifies user action.</param>
    /// <returns>Returns an awaitable yielding result.</returns>
    Task<Boolean> TryLinkMedia(IPresentationHost host, IMediaRecord record,
        ICaseContext caseContext,
        IUndoService undoService, UserAction action);
    
    /// <summary>
    /// Tries to page the linked media of the active viewer content.
    /// </summary>
    /// <param name="host">Active viewer presentation host.</param>
    /// <param name="record">Specifies record.</param>
    /// <param name="caseContext">The media's case context.</param>
    /// <param name="undoService">Specifies undo service.</param>
    /// <param name="action">Specifies user action.</param>
    /// <returns>Returns an awaitable yielding result.</returns>
    Task<Boolean> TryPageLinkedMedia(IPresentationHost host, IMediaRecord record,
        ICaseContext caseContext,
        IUndoService undoService, UserAction action);

    /// <summary>
    /// Tries to remove linked media from the viewer's current playlist.
    /// </summary>
    /// <param name="host">Specifies presentation host.</param>
    /// <param name="undoService">Specifies undo service.</param>
    /// <param name="action">Specifies user action.</param>
    /// <returns>Returns an awaitable yielding result.</returns>
    Task<Boolean> TryClearLinkedMedia(IPresentationHost host,
        IUndoService undoService, UserAction action);

    /// <summary>
    /// Gets the presentation scene overrides (linked media per scene).
    /// Returns null if no overrides are stored for this host.
    /// </summary>
    /// <param name="host">Presentation host.</param>
    /// <returns>Returns scene overrides or null.</returns>
    SceneOverrides? GetSceneOverrides(IPresentationHost host);

    /// <summary>
    /// Tries to set or clear the scene overrides (linked media per scene) for the host.
    /// </summary>
    /// <param name="host">Target presentation host.</param>
    /// <param name="overrides">Scene overrides, or null to clear.</param>
    /// <returns>Returns true if changed.</returns>
    Boolean TrySetSceneOverrides(IPresentationHost host,
        SceneOverrides? overrides);

    /// <summary>
    /// Gets the current scene record from the presentation context.
    /// </summary>
    /// <param name="host">Target presentation host.</param>
    /// <param name="scene">Receives the scene record.</param>
    /// <returns>Returns true if a scene was found.</returns>
    Boolean TryGetCurrentSceneRecord(IPresentationHost host,
        [NotNullWhen(true)] out ISceneRecord? scene);

    /// <summary>
    /// Gets scene run state from the presentation context.
    /// </summary>
    /// <param name="host">Target presentation host.</param>
    /// <param name="scenes">Receives the scene list.</param>
    /// <param name="sceneIndex">Receives the current scene index.</param>
    /// <param name="isRunning">Receives whether the artifact is running.</param>
    /// <returns>Returns true if a scene run was found.</returns>
    Boolean TryGetSceneRun(IPresentationHost host,
        [NotNullWhen(true)] out IReadOnlyList<ISceneRecord>? scenes,
        out Int32 sceneIndex, out Boolean isRunning);

    /// <summary>
    /// Shows the specified media record presentation.
    /// </summary>
    /// <param name="host">Specifies presentation host for content.</param>
    /// <param name="record">Specifies media record to show.</param>
    /// <param name="caseContext">The media's own case context.</param>
    /// <param name="undoService">Specifies undo service.</param>
    /// <param name="action">Specifies user action.</param>
    /// <returns>Returns an awaitable operation yielding result.</returns>
    Task<Composition?> PresentRecord(IPresentationHost host, IMediaRecord record,
        ICaseContext caseContext,
        IUndoService undoService, UserAction action);

    /// <summary>
    /// Tries to present the specified record into the host's active render pane.
    /// </summary>
    /// <param name="host">Specifies target presentation host.</param>
    /// <param name="record">Specifies media record to show.</param>
    /// <param name="caseContext">The media's own case context.</param>
    /// <param name="undoService">Specifies undo service.</param>
    /// <param name="action">Specifies user action.</param>
    /// <returns>Returns an awaitable yielding true if presented.</returns>
    Task<Boolean> TryPresentRecordIntoActivePane(IPresentationHost host,
        IMediaRecord record, ICaseContext caseContext,
        IUndoService undoService, UserAction action);

    /// <summary>
    /// Gets or sets the status visibility.
    /// </summary>
    bool IsStatusVisible { get; set; }

    /// <summary>
    /// Gets or sets the tool bar visibility.
    /// </summary>
    bool IsToolbarVisible { get; set; }

    /// <summary>
    /// Gets whether currently presenting presentation.
    /// </summary>
    bool IsPresenting { get; }

    /// <summary>
    /// Gets whether currently presenting onn air presentation.
    /// </summary>
    bool IsPresentingOnAir { get; }

    /// <summary>
    /// Gets whether currently presenting off air presentation.
    /// </summary>
    bool IsPresentingOffAir { get; }

    /// <summary>
    /// Gets the preferences.
    /// </summary>
    PresentationSettings Settings { get; }

    /// <summary>
    /// Gets the presentation mode.
    /// </summary>
    PresentationMode Mode { get; }

    /// <summary>
    /// Gets the selected viewer.
    /// </summary>
    IViewerViewModel Viewer { get; }

    /// <summary>
    /// Gets the designation dashboard.
    /// </summary>
    IDesignationDashboardViewModel Dashboard { get; }

    /// <summary>
    /// Gets the displays available for presenting.
    /// </summary>
    IReadOnlyArray<IPresentationDisplayViewModelBase> Displays { get; }

    /// <summary>
    /// Gets the master content of the viewer canvas.
    /// </summary>
    ICanvasList ViewerContent { get; }

    /// <summary>
    /// Gets the master content of the presentation canvas.
    /// </summary>
    ICanvasList PresentationContent { get; }

    /// <summary>
    /// Gets the main viewer composition host.
    /// </summary>
    IPresentationHost ViewerHost { get; }

    /// <summary>
    /// Gets the main presentation composition host.
    /// </summary>
    IPresentationHost PresentationHost { get; }

    /// <summary>
    /// Gets the presentation history.
    /// </summary>
    IReadOnlyObservableList<IMediaRecord> History { get; }

    /// <summary>
    /// Gets or sets the current composition history.
    /// </summary>
    int HistoryIndex { get; set; }

    /// <summary>
    /// Gets the undo service for all presentation viewmodels.
    /// </summary>
    IUndoService UndoService { get; }

    /// <summary>
    /// Gets the string that contains what publish should do.
    /// </summary>
    string PublishCaption { get; }

    /// <summary>
    /// Gets the composer.
    /// </summary>
    IPresentationComposer Composer { get; }
}
