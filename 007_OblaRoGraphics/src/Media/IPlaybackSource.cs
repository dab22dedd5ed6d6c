/*
 * A content source that may expose a playback player, or null.
 */
namespace OblaRo.Graphics.Media;

public interface IPlaybackSource : IContentSource
{
    IAudiovisualSessionPlayer? Player { get; }
}
