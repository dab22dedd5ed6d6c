namespace OblaRo.Graphics.Media;

/// <summary>
/// A player's state with the rate it plays at; a negative rate plays backward.
/// </summary>
public sealed record PlaybackStatus(PlaybackState State, float PlaybackRate)
{
    public static PlaybackStatus Unloaded { get; } = new(PlaybackState.Unloaded, 1f);
}
