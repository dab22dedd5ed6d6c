using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace OblaRo.Converters
{
    /// <summary>
    ///     Converts the window's actual layout Width, Height, corner radius and optional
    ///     border thickness to a frozen RectangleGeometry with rounded corners, offset by
    ///     the border thickness, for use as a clip.
    /// </summary>
    public class RoundedRectClipConverter : IMultiValueConverter
    {
        public object Convert(
            object[] values,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            // At least width, height and corner radius are required. Any other count or type
            // yields UnsetValue, so the binding falls back instead of clipping with bad values.
            if (values.Length >= 3 &&
                values[0] is double width &&
                values[1] is double height &&
                values[2] is CornerRadius cornersOffset)
            {
                // Border thickness might not be passed (backwards compat when binding collection has fewer items)
                var borderThickness = (values.Length == 4 && values[3] is Thickness)
                    ? (Thickness)values[3]
                    : new Thickness();

                // A zero or negative size gives an empty clip, which hides all content until the
                // window has a real layout size.
                if (width < double.Epsilon || height < double.Epsilon)
                {
                    // Return an empty geometry instead of DependencyProperty.UnsetValue
                    return Geometry.Empty;
                }

                var cr = (CornerRadius)values[2];

                // Both radii come from TopLeft, so all four corners share one radius. For example,
                // CornerRadius 8,0,0,0 rounds every corner by 8.
                var clipGeometry = new RectangleGeometry(
                    rect: new Rect(borderThickness.Left, borderThickness.Top,
                        Math.Max(0, width - borderThickness.Left - borderThickness.Right),
                        Math.Max(0, height - borderThickness.Top - borderThickness.Bottom)),
                    radiusX: cr.TopLeft,
                    radiusY: cr.TopLeft);

                // A frozen geometry is read-only, so it can be shared and no change tracking is
                // kept.
                clipGeometry.Freeze();

                return clipGeometry;
            }

            return DependencyProperty.UnsetValue;
        }

        public object[] ConvertBack(
            object value,
            Type[] targetTypes,
            object parameter,
            CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
