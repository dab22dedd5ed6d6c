namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// What the viewer's transport shows: paused, playing forward or playing backward.
/// </summary>
public enum ViewerPlaybackState
{
    Paused,
    Playing,
    PlayingBackward,
}
