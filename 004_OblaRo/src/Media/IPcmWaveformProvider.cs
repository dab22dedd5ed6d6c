namespace OblaRo.Media;

/// <summary>
/// Provides waveforms from the decoded PCM samples of media.
/// </summary>
public interface IPcmWaveformProvider : IWaveformProvider
{
}
