/*
 * Multi-binding version of the tree icon converter: the first value is the media type or record,
 * and any TimeSpan among the values supplies the pause threshold. The icon rules come from
 * MediaTreeIconConverter's static GetIcon overloads, so both converters produce the same keys.
 */
using System.Globalization;
using System.Windows.Data;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;


namespace OblaRo.Converters;

public class MediaTreeIconMultiConverter : IMultiValueConverter
{
    public object Convert(
        object[] values,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        try
        {
            // With no bound values there is nothing to look up.
            if (values.Length == 0)
            {
                return null;
            }

            var value = values[0];

            TreeIcon icon = TreeIcon.None;

            if (value is MediaType)
            {
                var type = (MediaType)value;

                icon = MediaTreeIconConverter.GetIcon(type);
            }
            else if (value is IRecord)
            {
                var record = (IRecord)value;

                // The first TimeSpan anywhere in the array is used; with none, FirstOrDefault
                // gives zero, which turns the pause indicator off.
                TimeSpan pauseIndicatorThreshold =
                    values.OfType<TimeSpan>().FirstOrDefault();

                icon = MediaTreeIconConverter.GetIcon(record, pauseIndicatorThreshold);
            }
            else
            {
                /* unsupported type */
            }

            if (icon == TreeIcon.None)
            {
                return null;
            }

            return "OblaRo.Template.Icon.Media." + icon.ToString();
        }
        catch (Exception thrown)
        {
            Log.Handle(thrown);
        }

        return null;
    }

    public object[] ConvertBack(
        object value,
        Type[] targetType,
        object parameter,
        CultureInfo culture)
    {
        throw new NotImplementedException("The method or operation is not implemented.");
    }
}
