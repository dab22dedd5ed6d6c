/*
 * One value per tracked action; the numeric values follow declaration order.
 */
namespace OblaRo;

/// <summary>Identifies categories of user actions tracked for telemetry and analytics.</summary>
public enum UserActionType
{
    /// <summary>
    /// Zero is the default for an unset field, kept apart from the catch-all Other.
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// Inserting a member here shifts the numeric value of every member below it.
    /// </summary>
    AnnotationAdded,
    AnnotationChanged,
    AnnotationChangedColor,
    AnnotationChangedOpacity,
    AnnotationMoved,
    AnnotationRemoved,
    CommandExecuted,
    MediaShown,
    ModelCameraMoved,
    ModelCameraZoomed,
    PagePanned,
    PageZoomed,
    PanesScrolled,
    PanesSmartPanned,
    PanesSmartScrolled,
    PanesUnsplit,
    PresentationPublish,
    PresentationToggleOnAir,
    PresentationSwitchToOnAir,
    PresentationSwitchToOffAir,
    TimelineScrolled,
    TimelineZoomed,
    TranscriptScrolled,
    VideoPanned,
    VideoZoomed,
    ContentMagnify,
    ContentPan,
    TimelinePan,
    Other,
}
