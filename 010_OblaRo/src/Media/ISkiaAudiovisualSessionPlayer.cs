using OblaRo;
using OblaRo.Graphics.Media;
using OblaRo.Threading;
using SkiaSharp;

namespace OblaRo.Media;

/// <summary>
/// ISkiaAudiovisualSessionPlayer.
/// </summary>
public interface ISkiaAudiovisualSessionPlayer : IAudiovisualSessionPlayer, IDispatcherProvider {

	/// <summary>
	/// The image of the current frame.
	/// </summary>
	SKImage CurrentFrameImage { get; }

}
