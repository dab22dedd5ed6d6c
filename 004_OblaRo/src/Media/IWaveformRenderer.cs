namespace OblaRo.Media;

/// <summary>
/// Draws waveforms from peaks.
/// </summary>
public interface IWaveformRenderer
{
}
