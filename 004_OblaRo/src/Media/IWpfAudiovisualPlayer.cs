using OblaRo.Drawing;

namespace OblaRo.Media;

/// <summary>
/// Implemented by WPF-side players; the returned brush draws this player's media.
/// </summary>
public interface IWpfAudiovisualPlayer : IAudiovisualPlayer
{
    /// <summary>
    /// Wraps a document-space <see cref="MediaBrush"/> into a concrete
    /// <see cref="System.Windows.Media.TileBrush"/> bound to this surface's rendering
    /// target, synchronized with its render thread as needed.
    /// </summary>
    System.Windows.Media.TileBrush ToWpfBrush(MediaBrush source);
}
