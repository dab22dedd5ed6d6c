/*
 * Multi-binding version of the tree label converter: the first value is the item, and the first
 * IMediaLabelSettings among the values supplies the label settings. It repeats the single-value
 * converter's text truncation and notebook redirection, then hands off to
 * MediaTreeInlinesConverter.GetInlines.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Documents;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;

namespace OblaRo.Converters;

public class MediaTreeInlinesMultiConverter : IMultiValueConverter
{
    public object Convert(
        object[] values,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        try
        {
            if (values.Length == 0)
            {
                return null;
            }

            var value = values[0];

            // Without a settings value this stays null, and GetInlines falls back to its defaults,
            // such as a weight of 700.
            var settings = values.OfType<OblaRo.Settings.IMediaLabelSettings>().FirstOrDefault();

            if (!(value is ICaseRecord))
            {
                var target = value.ToString();

                if (target.Length > 200)
                {
                    target = target[0..197] + "...";
                }

                return (new Run(target)).Yield();
            }

            var record = (ICaseRecord)value;
            var notebook = record as Notebook;

            if (notebook?.Attachment != null)
            {
                record = notebook.Attachment;
            }

            return MediaTreeInlinesConverter.GetInlines(record, settings);
        }
        catch (Exception thrown)
        {
            // Any failure is logged, and the item gets no label runs instead of breaking the
            // binding.
            Log.Handle(thrown);
        }

        return null;
    }

    public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException("The method or operation is not implemented.");
    }
}
