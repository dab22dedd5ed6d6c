/*
 * Reference points that a seek offset is measured from; ITimeline.Seek uses Begin by default.
 */
namespace OblaRo.Drawing.Animation;

public enum TimelineSeekOrigin
{
    Begin,
    CueBegin,
    Current,
    CueEnd,
    End
}
