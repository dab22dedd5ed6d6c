/*
 * Holds, as a plain settable data object, a timeline scene's style, title, description, date
 * range, color and scene id, defaulting to an empty title, an empty date range and a fixed hex
 * color.
 */
using OblaRo.Drawing;

namespace OblaRo.Models
{
    public class TimelineSceneInfo : ITimelineSceneInfo
    {
        public TimelineItemStyle Style { get; set; }
        public string Title { get; set; } = string.Empty;
        public string? Description { get; set; }
        public DateTimeRange DateRange { get; set; } = DateTimeRange.Empty;
        public Color Color { get; set; } = new Color("#047d85");
        public DatabaseId SceneId { get; set; }
    }
}
