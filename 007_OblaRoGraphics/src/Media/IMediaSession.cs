namespace OblaRo.Graphics.Media;

/// <summary>
/// A media source prepared for binding: initialized once, shared through leases, disposed by the
/// registry.
/// </summary>
public interface IMediaSession : IContentSource, IAsyncDisposable
{
    MediaDescriptor Descriptor { get; }

    SessionState State { get; }

    /// <summary>Completes when initialization ends, faulting when it fails.</summary>
    Task InitializeTask { get; }

    /// <summary>Why initialization failed, or null.</summary>
    Exception? Exception { get; }

    /// <summary>Whether the session faulted because its source file was missing.</summary>
    bool FaultedOnMissingFile { get; }

    /// <summary>Starts initialization unless it has already started.</summary>
    void EnsureInitialized(IMediaSessionContext context);
}
