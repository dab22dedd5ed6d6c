/*
 * Maps a MediaRegistrationStatus to its caption text through ToCaption; any other value converts
 * to null.
 */
using System.Windows.Data;
using OblaRo.Models;

using System.Windows;

namespace OblaRo.Converters;

[ValueConversion(
    sourceType: typeof(MediaRegistrationStatus),
    targetType: typeof(string))]
public sealed class MediaRegistrationStatusToTextConverter : IValueConverter
{
    public object Convert(
        object value,
        Type targetType,
        object parameter,
        System.Globalization.CultureInfo culture)
    {
        MediaRegistrationStatus? status;

        if (value is MediaRegistrationStatus)
        {
            status = (MediaRegistrationStatus)value;
        }
        else
        {
            return null;
        }

        // Only a boxed bool parameter turns pluralizing on; a string such as "True" written in
        // XAML is not a bool and leaves it false.
        bool pluralize = (parameter as bool?) ?? false;

        return status.Value.ToCaption(pluralize);
    }

    public object ConvertBack(
        object value,
        Type targetType,
        object parameter,
        System.Globalization.CultureInfo culture)
    {
        // UnsetValue tells the binding engine that no source value is produced.
        return DependencyProperty.UnsetValue;
    }
}
