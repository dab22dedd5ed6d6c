/*
 * Channel token for media types; two channels are equal exactly when their MediaType values match.
 */
using OblaRo.Media;

namespace OblaRo.Messaging;

public readonly struct MediaTypeChannel : IEquatable<MediaTypeChannel>
{
    public MediaTypeChannel(MediaType t)
    {
        MediaType = t;
    }

    public bool Equals(MediaTypeChannel other) => MediaType == other.MediaType;

    public MediaType MediaType { get; }
}
