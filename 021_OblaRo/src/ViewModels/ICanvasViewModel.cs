using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Presentation.Composition;
using OblaRo.Presentation.Interaction;
using OblaRo.Spatial;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents a view-model of a pane that draws its content on a canvas.
/// </summary>
public interface ICanvasViewModel : IViewModel, ICanTransformToScreen, IHasCanvasContext
{
    /// <summary>
    /// Occurs when the content of the canvas changes.
    /// </summary>
    event EventHandler<ItemEventArgs<ICanvasList>> ContentChanged;

    /// <summary>
    /// Occurs when the available resolution changes.
    /// </summary>
    event EventHandler<ValueChangeEventArgs<Size>> AvailableResolutionChanged;

    /// <summary>
    /// Occurs when the transform to the screen changes.
    /// </summary>
    event EventHandler TransformChanged;

    /// <summary>
    /// Makes the next pane active.
    /// </summary>
    void SetNextPaneActive();

    /// <summary>
    /// Makes the previous pane active.
    /// </summary>
    void SetPreviousPaneActive();

    /// <summary>
    /// Gets the transform from canvas to screen coordinates.
    /// </summary>
    IScaleTranslateMatrix TransformToScreen { get; }

    /// <summary>
    /// Gets the available resolution.
    /// </summary>
    Size AvailableResolution { get; }

    /// <summary>
    /// Gets or sets the available size.
    /// </summary>
    Size AvailableSize { get; set; }

    /// <summary>
    /// Gets the contextual content drawn on the canvas.
    /// </summary>
    IObservableList<ICanvasDrawing> ContextualContent { get; }

    /// <summary>
    /// Gets the selected content.
    /// </summary>
    ObservableList<CanvasDrawing> SelectedContent { get; }

    /// <summary>
    /// Gets the hovered content.
    /// </summary>
    ObservableList<CanvasDrawing> HoveredContent { get; }

    /// <summary>
    /// Gets the problems found with the media.
    /// </summary>
    ObservableList<MediaProblemViewModel> MediaProblems { get; }

    /// <summary>
    /// Gets whether a timeline is active.
    /// </summary>
    bool HasActiveTimeline { get; }

    /// <summary>
    /// Gets the content of the canvas.
    /// </summary>
    ICanvasList Content { get; }

    /// <summary>
    /// Gets the active canvas.
    /// </summary>
    ICanvas ActiveCanvas { get; }

    /// <summary>
    /// Gets the host of the presented content.
    /// </summary>
    IPresentationHost ContentHost { get; }

    /// <summary>
    /// Gets or sets the pending indicator handle.
    /// </summary>
    IndicatorHandleContext PendingIndicatorHandle { get; set; }

    /// <summary>
    /// Gets or sets the ID of the contextual visual.
    /// </summary>
    Id<Visual>? ContextualVisualId { get; set; }

    /// <summary>
    /// Gets whether the media is loaded.
    /// </summary>
    bool IsMediaLoaded { get; }

    /// <summary>
    /// Gets whether the media failed to load.
    /// </summary>
    bool IsMediaFailed { get; }

    /// <summary>
    /// Gets or sets whether the pane content can be locked.
    /// </summary>
    bool CanLockPaneContent { get; set; }

    /// <summary>
    /// Gets or sets whether the pane content is locked.
    /// </summary>
    bool IsPaneContentLocked { get; set; }

    /// <summary>
    /// Gets whether the pane has page content.
    /// </summary>
    bool HasPageContent { get; }

    /// <summary>
    /// Gets whether the pane has audiovisual content.
    /// </summary>
    bool HasAudiovisualContent { get; }

    /// <summary>
    /// Gets whether the pane has deposition content.
    /// </summary>
    bool HasDepositionContent { get; }

    /// <summary>
    /// Gets whether the pane has audiovisual or deposition content.
    /// </summary>
    bool HasAudiovisualOrDepositionContent { get; }

    /// <summary>
    /// Gets whether page content is active.
    /// </summary>
    bool IsPageContentActive { get; }

    /// <summary>
    /// Gets whether audiovisual content is active.
    /// </summary>
    bool IsAudiovisualContentActive { get; }

    /// <summary>
    /// Gets whether deposition content is active.
    /// </summary>
    bool IsDepositionContentActive { get; }

    /// <summary>
    /// Gets whether audiovisual or deposition content is active.
    /// </summary>
    bool IsAudiovisualOrDepositionContentActive { get; }

    /// <summary>
    /// Gets whether interaction is enabled.
    /// </summary>
    bool IsInteractionEnabled { get; }

    /// <summary>
    /// Gets the clips of the model.
    /// </summary>
    IReadOnlyList<ModelClipItem> ModelClips { get; }

    /// <summary>
    /// Gets whether the model has clips.
    /// </summary>
    bool HasModelClips { get; }

    /// <summary>
    /// Gets the layers of the model.
    /// </summary>
    IReadOnlyList<ModelLayerItem> ModelLayers { get; }

    /// <summary>
    /// Gets whether the model has layers.
    /// </summary>
    bool HasModelLayers { get; }

    /// <summary>
    /// Gets the environments of the model.
    /// </summary>
    IReadOnlyList<ModelEnvironmentItem> ModelEnvironments { get; }

    /// <summary>
    /// Gets the render qualities of the model.
    /// </summary>
    IReadOnlyList<ModelRenderMenuEntry> ModelRenderQualities { get; }

    /// <summary>
    /// Gets whether the video is hidden.
    /// </summary>
    bool IsVideoHidden { get; protected set; }

    /// <summary>
    /// Gets whether playback can start.
    /// </summary>
    bool CanPlay { get; }

    /// <summary>
    /// Gets whether playback can pause.
    /// </summary>
    bool CanPause { get; }

    /// <summary>
    /// Gets the available playback rates.
    /// </summary>
    IReadOnlyArray<float> PlaybackRateOptions { get; }

    /// <summary>
    /// Gets the selected playback rate.
    /// </summary>
    float SelectedPlaybackRate { get; }

    /// <summary>
    /// Selects a playback rate.
    /// </summary>
    /// <param name="rate">The playback rate to select.</param>
    void SelectPlaybackRate(float rate);

    /// <summary>
    /// Gets or sets the volume.
    /// </summary>
    float Volume { get; set; }

    /// <summary>
    /// Gets or sets whether the audio is muted.
    /// </summary>
    bool IsMuted { get; set; }

    /// <summary>
    /// Gets the text describing the volume.
    /// </summary>
    string VolumeText { get; }

    /// <summary>
    /// Gets the timeline view-model.
    /// </summary>
    ITimelineViewModel TimelineModel { get; }

    /// <summary>
    /// Refreshes the information about the content.
    /// </summary>
    void RefreshContentInfo();
} // interface ICanvasViewModel
