using OblaRo.Drawing;

namespace OblaRo.Media;

/// <summary>
/// Image media that WPF can paint as a brush.
/// </summary>
public interface IWpfImageMedia : IImageMedia
{
    /// <summary>
    /// The brush that draws <paramref name="source"/> from this image.
    /// </summary>
    System.Windows.Media.TileBrush ToWpfBrush(MediaBrush source);
}
