/*
 * Chooses a brush for a media registration status, taking either the status itself or a
 * registration whose DisplayStatus supplies it. Status bits are tested in a fixed priority, and
 * the four brushes are static instances shared by every call.
 */
using System.Windows.Media;
using System.Windows.Data;
using OblaRo.Models;

namespace OblaRo.Converters;

[ValueConversion(
    sourceType: typeof(MediaRegistrationStatus),
    targetType: typeof(Brush))]
public sealed class MediaRegistrationStatusToBrushConverter : IValueConverter
{
    static readonly Brush ErrorBrush =
        new SolidColorBrush(Color.FromArgb(255, 255, 102, 102));

    static readonly Brush WarningBrush =
        new SolidColorBrush(Color.FromArgb(255, 255, 170, 68));

    static readonly Brush OkBrush =
        new SolidColorBrush(Color.FromArgb(255, 68, 170, 68));

    static readonly Brush BlankBrush =
        new SolidColorBrush(Color.FromArgb(0x33, 0x00, 0x00, 0x00));

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        MediaRegistrationStatus? status = value as MediaRegistrationStatus?;

        if (status == null)
        {
            MediaRegistration registration = value as MediaRegistration;

            if (registration != null)
            {
                status = registration.DisplayStatus;
            }
        }

        if (status.HasValue)
        {
            // Any bit in the second byte wins over everything, including a brush passed as the
            // converter parameter.
            if (((int)status.Value & 0x0000FF00) != 0)
            {
                return ErrorBrush;
            }

            // A Brush parameter replaces the warning, ok and blank outcomes whenever no error bit
            // is set.
            if (parameter is Brush brush)
            {
                return brush;
            }

            if (((int)status.Value & 0x00FF0000) != 0)
            {
                return WarningBrush;
            }

            // Reached only without error or third-byte bits: 0x00010001 yields the warning brush,
            // 0x00000001 the ok brush.
            if (((int)status.Value & 0x00000001) != 0)
            {
                return OkBrush;
            }
        }

        return BlankBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
