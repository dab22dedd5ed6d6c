/*
 * Audio stream details from a probe: codec and its description, bit rate, sample rate and channel
 * count.
 */
namespace OblaRo.Media;

public interface IAudioStreamInfo : IAudiovisualStreamInfo, ICanClone<IAudiovisualStreamInfo>
{
    AudioCodec Codec { get; }
    string CodecDescription { get; }
    int BitsPerSecond { get; }
    int SamplesPerSecond { get; }
    int Channels { get; }
}
