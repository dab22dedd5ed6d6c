/*
 * Six label placements: left, center or right, at top or bottom.
 */
namespace OblaRo.Models
{
    public enum LabelPosition
    {
        TopLeft,

        TopCenter,

        TopRight,

        BottomLeft,

        BottomCenter,

        BottomRight,
    }
}
