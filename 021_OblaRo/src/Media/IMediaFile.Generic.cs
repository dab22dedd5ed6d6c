namespace OblaRo.Media;

/// <summary>
/// A media file whose media is of type <typeparamref name="TMedia"/>.
/// </summary>
public interface IMediaFile<TMedia> : IMediaFile
    where TMedia : IMedia
{
}
