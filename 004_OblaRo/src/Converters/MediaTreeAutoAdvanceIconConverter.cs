/*
 * Produces an icon resource key for timeline scenes in the media tree, picking the auto-advance
 * variant when the scene's attributes ask for it. Other records, and any exception, yield null, so
 * no icon is shown.
 */
using OblaRo.Logging;
using OblaRo.Models;
using System.Globalization;
using System.Windows.Data;


namespace OblaRo.Converters;

public class MediaTreeAutoAdvanceIconConverter : IValueConverter
{
    public object Convert(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        try
        {
            if (value is IRecord record)
            {
                TreeIcon? icon = GetIcon(record);

                if (icon.HasValue)
                {
                    // The key is the fixed prefix plus the enum member name, e.g.
                    // "OblaRo.Template.Icon.Media.TimelineScene".
                    return "OblaRo.Template.Icon.Media." + icon.ToString();
                }
            }
        }
        catch (Exception thrown)
        {
            Log.Handle(thrown);
        }

        return null;
    }

    TreeIcon? GetIcon(IRecord record)
    {
        if (record is ISceneRecord scene)
        {
            // Missing attributes count as not auto-advance.
            return scene.Attributes?.IsAutoAdvance == true ?
                TreeIcon.TimelineScene_AutoAdvance :
                TreeIcon.TimelineScene;
        }

        return null;
    }

    public object ConvertBack(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        throw new NotImplementedException("The method or operation is not implemented.");
    }
}
