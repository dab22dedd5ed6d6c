/*
 * Settable playback rate, volume and muted values, each nullable so any of them can stay unset.
 */
namespace OblaRo.Models
{
    public interface IPlaybackAttributes
    {
        float? PlaybackRate
        {
            get;
            set;
        }

        float? PlaybackVolume
        {
            get;
            set;
        }

        bool? PlaybackMuted
        {
            get;
            set;
        }
    }
}
