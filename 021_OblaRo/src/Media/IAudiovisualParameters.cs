using OblaRo.Threading;

namespace OblaRo.Media;

public interface IAudiovisualParameters : IMediaParameters, ICanClone<MediaParameters>
{
    TimeSpan Position { get; }
    
    /// <summary>
    /// Playback range that can be for the whole file or less unless it extends past the file end.
    /// </summary>
    TimeRange CueRange { get; }
    /// <summary>
    /// Pairs with CueRange above, which may cover less than the whole file.
    /// </summary>
    bool IsPositionRestrictedToCueRange { get; }
    IDispatcher? PlayerDispatcher { get; }
}
