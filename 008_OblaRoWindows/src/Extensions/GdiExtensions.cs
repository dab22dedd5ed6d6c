/*
 * Converts Brush, SolidColorBrush, LinearGradientBrush and Color values into new System.Drawing
 * brushes and colors. Other brush kinds, a gradient without both end points, or a gradient without
 * stops yield null instead of a brush.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using System.Linq;
using Gdi = System.Drawing;

namespace OblaRo.Windows.Extensions
{
    public static class GdiExtensions
    {
        #region Methods

        public static Gdi::Brush ToGdiBrush(this Brush brush, Point? gradientBegin, Point? gradientEnd)
        {
            switch (brush)
            {
                case SolidColorBrush scb: return scb.ToGdiBrush();
                case LinearGradientBrush lgb when (gradientBegin.HasValue && gradientEnd.HasValue): return lgb.ToGdiBrush(gradientBegin.Value, gradientEnd.Value);
                default: return null;
            }
        }
        public static Gdi::Brush ToGdiBrush(this SolidColorBrush brush)
            => brush != null ? brush.Color.ToGdiBrush() : null;
        public static Gdi::Brush ToGdiBrush(this LinearGradientBrush brush, Point begin, Point end)
        {
            // Stops are sorted by offset, and only the first and last colors are used, so the
            // stops in between are dropped. For example, stops at 0.5 red, 0 blue and 1 green give
            // a blue-to-green brush.
            var orderedStops = brush.Stops.ReadOnly.OrderBy(r => r.Offset).ToReadOnly();
            if (orderedStops.Count == 1)
                return orderedStops.Single().Color.ToGdiBrush();

            else if (orderedStops.Count == 0)
                return null;

            return new Gdi::Drawing2D.LinearGradientBrush(
                    new Gdi::Point(begin.X.ToInt32(), begin.Y.ToInt32()),
                    new Gdi::Point(end.X.ToInt32(), end.Y.ToInt32()),
                    orderedStops.First().Color.ToGdiColor(),
                    orderedStops.Last().Color.ToGdiColor()
                );
        }

        /// <summary>
        /// Copies the alpha, red, green and blue channels one to one.
        /// </summary>
        public static Gdi::Color ToGdiColor(this Color color) => Gdi::Color.FromArgb(color.A, color.R, color.G, color.B);
        private static Gdi::SolidBrush ToGdiBrush(this Color color) => new Gdi::SolidBrush(color.ToGdiColor());

        #endregion

    }
}
