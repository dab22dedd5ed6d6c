/*
 * Contract for canvas and presentation behaviour: styles, zoom and resolution bounds, media
 * caching and timing, undo, hit testing and transitions. Get-only members are read-only through
 * this interface. Members with setters, such as the transition and erase options, can be changed
 * by callers. Change notification comes through INotifyPropertyChanged.
 */
using System.ComponentModel;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Spatial;

namespace OblaRo.Settings;

public interface ICanvasSettings : INotifyPropertyChanged
{
    /// <summary>
    /// UndoLimitChanged is a dedicated event alongside PropertyChanged, so listeners can react to
    /// the undo limit alone.
    /// </summary>
    event EventHandler UndoLimitChanged;

    Aspect Aspect { get; set; }
    CanvasToolSettings ToolSettings { get; }
    ModelViewerSettings ModelViewer { get; }

    Style HoverIndicatorStyle { get; }
    StrokedStyle SelectionIndicatorExtentStyle { get; }
    Style SelectionIndicatorStyle { get; }
    Style ActivePaneBackgroundStyle { get; }

    int VertexEditingThreshold { get; }

    bool UseDoubleClickToEraseAnnotations { get; set; }
    bool IsToolRequiredToDoubleClickToErase { get; set; }

    /// <summary>
    /// The presets come back as a plain array, not an observable list.
    /// </summary>
    Color[] ColorPresets { get; }

    float SplitScreenGap { get; }
    float ScrollingPageGap { get; }
    float NudgeDegrees { get; }

    bool ShowDebugOverlays { get; }
    bool IsRenderCacheEnabled { get; }

    float RenderQuality { get; }

    int MediaPrefetchCacheCount { get; }

    TimeSpan MediaTimeout { get; }
    TimeSpan MediaPrefetchDelay { get; }

    float MediaHeight { get; }
    float CanvasHeight { get; }

    float   HitTolerance           { get; }
    /// <summary>
    /// MinVerticalResolution and MaxVerticalResolution bound the vertical resolution, and
    /// MediaMaxPixelCount caps the total pixel count.
    /// </summary>
    int     MinVerticalResolution  { get; }
    int     MaxVerticalResolution  { get; }
    int     MediaMaxPixelCount     { get; }
    Tolerance ResolutionChangeThreshold { get; }

    bool IsPerDisplayDpiScalingEnabled { get; }

    int     RoundedShapeSegments   { get; }
    Size    MinZoomSize            { get; }

    int     UndoLimit              { get; }

    /// <summary>
    /// The setting is a string rather than a bool.
    /// </summary>
    string  SuppressPdfAnnotations { get; set; }

    int     CaptureVerticalResolution { get; set; }

    bool    IsPaneContentLockedOnSave   { get; set; }
    bool    IsHotkeyRequiredForScrolling { get; set; }

    /// <summary>
    /// These members switch scene, media, first-scene and on-air transitions on or off
    /// independently. They share one transition kind and one duration.
    /// </summary>
    bool UseSceneTransitions { get; set; }
    bool UseMediaTransitions { get; set; }
    PresentationTransitionKind PresentationTransitionKind { get; set; }
    TimeSpan TransitionDuration { get; set; }
    bool UseFirstSceneTransition { get; set; }
    bool UseOnAirTransitions { get; set; }

    float FramesPerSecond { get; set; }
}
