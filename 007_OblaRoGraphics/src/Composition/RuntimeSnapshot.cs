using OblaRo.Graphics.Media;
namespace OblaRo.Graphics.Composition;

/// <summary>
/// Represents the current state of the runtime holding the current glimpse into the composition and some additional metadata.
/// </summary>
/// <param name="Revision">The current revision of the runtime snapshot. Increments when frame composition or render metadata changes.</param>
/// <param name="Composition">The current composition being snapshot.</param>
/// <param name="Frame">The current rendered frame.</param>
/// <param name="ContentReady">A value indicating whether all active bindings have cached content.</param>
/// <param name="ContentFinal">A value indicating whether all active bindings reported final content.</param>
/// <param name="MediaFaults">The distinct media faults recovered from active bindings for the current frame.</param>
public sealed record RuntimeSnapshot(
    long Revision,
    Composition Composition,
    FrameResult Frame,
    bool ContentReady,
    bool ContentFinal,
    IReadOnlyList<MediaFault> MediaFaults);
