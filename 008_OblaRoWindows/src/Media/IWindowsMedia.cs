using System.Windows.Media;
using OblaRo.Drawing;
using OblaRo.Media;

namespace OblaRo.Windows.Media;

/// <summary>
///   Describes a media object that may be played with native WPF components.
/// </summary>
public interface IWindowsMedia : IMedia
{
	/// <summary>
	///   Attempts to convert a <see cref="MediaBrush"/> to an equivalent <see cref="TileBrush"/>.
	/// </summary>
	/// <param name="source">
	///   The <see cref="MediaBrush"/> to convert.
	/// </param>
	/// <returns>
	///   The resulting <see cref="TileBrush"/>, or <see langword="null"/>.
	/// </returns>
	TileBrush? ToWpfBrush(MediaBrush? source);
}
