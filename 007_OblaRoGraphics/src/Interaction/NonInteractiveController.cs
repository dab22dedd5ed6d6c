/*
 * Fulfils the interaction contract with no behaviour: messages are ignored, overlay and snapshot
 * are empty, and the interface's empty chrome default applies.
 */
using System.Collections.Generic;
using OblaRo.Graphics.Composition;

namespace OblaRo.Graphics.Interaction;

public class NonInteractiveController : IInteractionController
{
    public ComposedOverlay ProcessMessages(
        IReadOnlyList<HostMessage> messages,
        CompositionState state,
        ICompositionHost host)
        => ComposedOverlay.Empty;

    public InteractionSnapshot Snapshot() => InteractionSnapshot.Empty;
}
