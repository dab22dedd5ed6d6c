using System.Collections.Generic;
using System.Collections.Immutable;
using OblaRo.Graphics.Composition;

namespace OblaRo.Graphics.Interaction;

/// <summary>
/// Handles host messages and per-frame interaction state.
/// </summary>
public interface IInteractionController
{
    /// <summary>
    /// Consumes one batch of host messages and returns the overlay composed for this frame.
    /// </summary>
    ComposedOverlay ProcessMessages(
        IReadOnlyList<HostMessage> messages,
        CompositionState state,
        ICompositionHost host);

    /// <summary>
    /// Captures current interaction state for the frame.
    /// </summary>
    InteractionSnapshot Snapshot();

    /// <summary>Persistent chrome contributed by interactive controllers,
    /// as <see cref="AdditionalVisual"/>s.</summary>
    ImmutableArray<AdditionalVisual> Chrome => ImmutableArray<AdditionalVisual>.Empty;
}
