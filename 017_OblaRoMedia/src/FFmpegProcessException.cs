/*
 * Signals a failure of the FFmpeg process itself rather than of a device.
 */
namespace OblaRo.Media;

public class FFmpegProcessException : FFmpegException
{
    public FFmpegProcessException(string message) : base(message)
    { }
}
