using OblaRo.Drawing;

namespace OblaRo.Models
{
    /// <summary>
    /// Describes a segment of a timeline for display in a timeline view.
    /// </summary>
    public interface ITimelineSceneInfo
    {
        /// <summary>
        /// Gets the definition of the timeline item for display.
        /// </summary>
        TimelineItemStyle Style { get; }

        /// <summary>
        /// Gets the time range for the segment.
        /// </summary>
        /// <value>The date range.</value>
        DateTimeRange DateRange { get; }

        /// <summary>
        /// Gets the color associated with the segment.
        /// </summary>
        /// <value>The segment color.</value>
        Color Color { get; }

        /// <summary>
        /// Gets the title associated with the segment.
        /// </summary>
        /// <value>The segment title.</value>
        string Title { get; }

        /// <summary>
        /// Gets the description associated with the segment.
        /// </summary>
        /// <value>The segment description.</value>
        string Description { get; }

        /// <summary>
        /// Gets the script segment record reference.
        /// </summary>
        DatabaseId SceneId { get; }
    }
}
