/*
 * Contract for a player of one audiovisual source, tied to a dispatcher and disposed
 * asynchronously. Load takes probed info, a start position and a cancellation token; Play, Pause
 * and Seek each return a bool task, and PositionChanged reports position changes.
 */
using OblaRo.Graphics;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Media;

public interface IAudiovisualPlayer : IAsyncDisposable, IHasDispatcher
{
    TimeSpan Duration { get; }
    TimeSpan Position { get; }
    string SourcePath { get; }

    SizeI Size { get; }
    float PlaybackRate { get; set; }
    Range SupportedPlaybackRates { get; }

    event EventHandler<ValueChangeEventArgs<TimeSpan>>? PositionChanged;

    Task Load(IAudiovisualInfo info, TimeSpan position, CancellationToken token = default);
    Task Unload();

    Task<bool> Play();
    Task<bool> Pause();
    Task<bool> Seek(TimeSpan position);
}
