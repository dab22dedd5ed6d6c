using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using OblaRo.Collections;

namespace OblaRo.Media;

/// <summary>
/// Draws waveforms from peaks straight into the pixels of a <see cref="WriteableBitmap"/>.
/// </summary>
public interface IWriteableBitmapWaveformRenderer : IWaveformRenderer
{
    /// <summary>
    /// Draws <paramref name="peaks"/> over the range of <paramref name="info"/> into
    /// <paramref name="target"/>, clearing the columns no peak covers when
    /// <paramref name="clearUncovered"/> is set.
    /// </summary>
    Task RenderWaveform(IReadOnlyArray<PeakInfo> peaks, WriteableBitmap target, WaveformInfo info,
        bool clearUncovered = true, CancellationToken token = default);
}
