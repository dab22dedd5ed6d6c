namespace OblaRo.Graphics.Media;

/// <summary>
/// Lifecycle of a media session.
/// </summary>
public enum SessionState
{
    /// <summary>Created; initialization has not started.</summary>
    Created,
    Initializing,
    /// <summary>Initialized; its content can be bound.</summary>
    Ready,
    /// <summary>Initialization failed; <see cref="IMediaSession.Exception"/> holds why.</summary>
    Faulted,
    Disposed,
}
