using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Windows.Controls;

/// <summary>
///   Describes an object that can render waveforms to bitmaps.
/// </summary>
public interface IWaveformBitmapRenderer
{
	IMediaContext MediaContext { get; }

	/// <summary>
	/// Settings that control how waveforms are drawn.
	/// </summary>
	WaveformSettings WaveformSettings { get; }

	/// <summary>
	/// Draws the waveform of the given time range from the source file into the target bitmap; the
	/// token lets a caller abandon a render in progress.
	/// </summary>
	Task RenderWaveform(string sourcePath, TimeRange range, TimeSpan mediaOffset, WriteableBitmap target, CancellationToken token = default);
}
