/*
 * Combines a playback time and a duration from a multi-binding into display text through TimeSpan
 * extension methods, falling back to a placeholder while the time is missing; converting back
 * throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using OblaRo.Extensions;

namespace OblaRo.Converters;

public class PlaybackTimeConverter: IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var playbackTime_ = values.Length == 0
            ? null
            : values[0] as TimeSpan?;
        // A missing or non-TimeSpan second value counts as a zero duration.
        var duration = (values.Length > 1
            ? values[1] as TimeSpan?
            : default(TimeSpan?)) ?? TimeSpan.Zero;
        if (playbackTime_ is not { } playbackTime)
            return duration.GetPlaybackTimePlaceholder();
        return playbackTime.ToPlaybackTimeString(duration);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
