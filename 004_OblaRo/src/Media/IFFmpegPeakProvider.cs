namespace OblaRo.Media;

/// <summary>
/// Reads waveform peaks of a media file through ffmpeg.
/// </summary>
public interface IFFmpegPeakProvider : IPeakProvider
{
}
