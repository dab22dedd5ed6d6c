namespace OblaRo.Media;

/// <summary>
/// An audio, video or audio-video file.
/// </summary>
public interface IAudiovisualFile : IMediaFile<IAudiovisualMedia>
{
}
