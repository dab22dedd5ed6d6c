/*
 * Two timeline item styles, with Rounded as the zero default.
 */
namespace OblaRo.Models
{
    public enum TimelineItemStyle
    {
        Rounded,

        Squared,
    }
}
