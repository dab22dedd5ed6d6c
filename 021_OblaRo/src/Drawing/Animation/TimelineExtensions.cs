/*
 * Helpers that search a drawing's sibling and descendant relations for timeline targets and for a
 * clock-driven timeline, plus a wrapper that exposes a timeline as a source.
 */
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Drawing.Animation
{
    public static class TimelineExtensions
    {
        public static IReadOnlyArray<ITimelineTarget> FindTimelineTargets(this CanvasDrawing drawing)
        {
            return drawing.FindRelations<ITimelineTarget>(RelationScope.Siblings | RelationScope.Descendants);
        }

        public static ITimeline FindSourceTimeline(this CanvasDrawing drawing, out ITimelineSource source)
        {
            // Takes the last matching source whose timeline has its own clock. If none matches,
            // both the source and the result are null.
            source = drawing
                .FindRelations<ITimelineSource>(RelationScope.Siblings | RelationScope.Descendants, d => d.Timeline?.HasClock ?? false)
                .LastOrDefault();

            // A TimelineProxy is unwrapped to its Source; any other timeline is returned as is.
            return (source?.Timeline as TimelineProxy)?.Source ?? source?.Timeline;
        }

        public static ITimelineSource ToSource(this ITimeline t) => new TimelineSource(t);
    }

    /// <summary>
    /// Holds the given timeline unchanged.
    /// </summary>
    public class TimelineSource : ITimelineSource
    {
        public TimelineSource(ITimeline t)
        {
            Timeline = t;
        }

        public ITimeline Timeline { get; }
    }
}
