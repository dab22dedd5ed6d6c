/*
 * Fields common to every probed stream: its index, duration and start time.
 */
namespace OblaRo.Media;

public interface IAudiovisualStreamInfo : ICanClone<IAudiovisualStreamInfo>
{
    int Index { get; }
    TimeSpan Duration { get; }
    TimeSpan StartTime { get; }
}
