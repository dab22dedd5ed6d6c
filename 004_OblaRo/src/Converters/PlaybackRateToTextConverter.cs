/*
 * Formats a float or double playback rate as multiplier text, showing quarter steps as fraction
 * glyphs and keeping the sign in front; other values yield null and converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace OblaRo.Converters;

public class PlaybackRateToTextConverter: IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        float? rateValue = value switch
        {
            float f => f,
            double d => (float)d,
            _ => null
        };
        if (rateValue is not { } playbackRate_)
            return null;

        string prefix = playbackRate_ < 0 ? "-" : string.Empty;
        // Glyphs match the magnitude, so -0.5 gives "-½×"; other rates use up to two decimals,
        // e.g. 1.25 gives "1.25×".
        var playbackRate = Math.Abs(playbackRate_);
        var playbackRateString = playbackRate switch
        {
            0.25f => "¼",
            0.50f => "½",
            0.75f => "¾",
            _ => playbackRate.ToString("0.##", culture)
        };
        return (prefix + playbackRateString) + '×';
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
