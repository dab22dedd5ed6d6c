/*
 * Names the icons of the media tree; the summary ties each member name to a resource key, so
 * renaming a member changes the key it stands for.
 */
namespace OblaRo.Converters;

/// <summary>
/// The icons of the media tree; each names the resource "OblaRo.Template.Icon.Media.{name}".
/// </summary>
public enum TreeIcon
{
    /// <summary>
    /// As the first member, None has the value zero and is what a TreeIcon field holds before it is
    /// set.
    /// </summary>
    None,
    Audiovisual,
    Clip,
    ClipBeginEndTuned,
    ClipBeginTuned,
    ClipEndTuned,
    ClipPause,
    ClipPauseBeginEndTuned,
    ClipPauseBeginTuned,
    ClipPauseEndTuned,
    Deposition,
    DepositionSegment,
    DepositionSegmentLayoutLocked,
    DesignationScript,
    Document,
    Link,
    LinkTuned,
    MediaScript,
    Model,
    Notebook,
    Page,
    PageJpg,
    PagePdf,
    TargetNotebook,
    TimelineScene,
    TimelineScene_AutoAdvance,
    TimelineScript,
    Treatment,
    TreatmentLayoutLocked,
    TreatmentSplit,
    TreatmentSplitClip,
    TreatmentSplitClipLayoutLocked,
    TreatmentSplitLayoutLocked,
}
