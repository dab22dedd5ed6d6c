/*
 * Host messages that wrap pointer actions. Move, drag and scroll actions share one coalesce key,
 * and all other actions have none.
 */
using System;

namespace OblaRo.Graphics.Interaction
{

public sealed record PointerActionMessage(PointerAction Action) : 
    Composition.HostMessage
{

    /// <summary>
    /// A private object instance that no other code can produce, so only these pointer messages
    /// ever carry this key.
    /// </summary>
    private static readonly Object PointerCoalesceKey = new();

    public override Object? CoalesceKey => 
        (Action.IsMove || Action.IsDrag || Action.IsScroll) ?
        PointerCoalesceKey : null;

}

public sealed record PointerInactiveMessage(PointerAction Action) : 
    Composition.HostMessage;

}
