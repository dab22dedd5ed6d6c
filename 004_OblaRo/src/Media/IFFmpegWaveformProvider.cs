namespace OblaRo.Media;

/// <summary>
/// Provides waveforms of media read through ffmpeg.
/// </summary>
public interface IFFmpegWaveformProvider : IWaveformProvider
{
}
