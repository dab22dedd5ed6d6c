using System.Windows.Media;
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Threading;

namespace OblaRo.Windows.Media;

/// <summary>
///   Describes a media object that supports playing audio and video via native WPF components.
/// </summary>
public interface IWindowsAudiovisualPlayer : IAudiovisualPlayer, IHasDispatcher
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
