/*
 * Turns a comma-separated string into an int array for WPF bindings, and joins an int array back
 * with commas; any other input converts to null.
 */
using System.Globalization;
using System.Windows.Data;

namespace OblaRo.Converters;

public class IntegerCsvToArrayConverter : IValueConverter
{
    public object Convert(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        if (value is not string)
        {
            return null;
        }

        var values = ((string)value).Split(',');

        var items = new List<int>(values.Length);

        foreach (var r in values)
        {
            // Pieces that fail to parse are skipped, not reported: "1, x,3" gives [1, 3], and an
            // empty string gives an empty array.
            if (int.TryParse(r, out var i))
            {
                items.Add(i);
            }
        }

        return items.ToArray();
    }

    public object ConvertBack(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        if (value is not int[] input)
        {
            return null;
        }

        return string.Join(",", input);
    }
}
