using OblaRo.Drawing;

namespace OblaRo.Media;

/// <summary>
/// Audiovisual media that WPF can paint: its player's frames as a brush.
/// </summary>
public interface IWpfAudiovisualMedia : IAudiovisualMedia
{
    /// <summary>
    /// The brush that draws <paramref name="source"/> from this media's player; null while no
    /// player is attached.
    /// </summary>
    System.Windows.Media.TileBrush? ToWpfBrush(MediaBrush source);
}
