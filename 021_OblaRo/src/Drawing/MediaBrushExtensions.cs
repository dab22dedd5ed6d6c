/*
 * Classifies a brush's rotation as a quarter turn: 45–135 degrees counts as right and 225–315 as
 * left. A null brush counts as neither. MediaBrush swaps media width and height in both cases.
 */
using OblaRo.Extensions;

namespace OblaRo.Drawing
{
    public static class MediaBrushExtensions
    {
        public static bool IsRotatedLeft(this MediaBrush b)
        {
            if (b is null)
            {
                return false;
            }
            return b.Rotation.IsBetween(225.0f, 315.0f);
        }
        public static bool IsRotatedRight(this MediaBrush b)
        {
            if (b is null)
            {
                return false;
            }
            return b.Rotation.IsBetween(45.0f, 135.0f);
        }
    }
}
