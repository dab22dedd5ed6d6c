namespace OblaRo.Graphics.Composition;

/// <summary>
/// The Director's immutable current-state snapshot — the single publication
/// unit that all witnesses read. <c>Revision</c> is
/// monotonically increasing; witnesses can subscribe to it for change
/// detection without coupling to other state fields.
/// </summary>
/// <remarks>
/// <para>
/// <b>Lifecycle contract</b>: the wrapping <see cref="Composition"/> is always
/// non-null. A pre-run state carries the placeholder
/// <see cref="Composition.Empty"/> rather than a null reference, so witnesses
/// can subscribe before any composition has been loaded without nullability
/// gymnastics.
/// </para>
/// <para>
/// <b>Publication policy</b>: deliberately unconstrained. Consumers may
/// assume the snapshot pointer changes whenever any field value changes
/// (reference inequality) and <c>Revision</c> strictly increases.
/// </para>
/// </remarks>
public sealed record CompositionState(
    long Revision,
    Composition Composition,
    FrameResult Frame,
    Interaction.InteractionSnapshot Interaction,
    ClockSnapshot Clocks,
    bool ContentReady,
    bool ContentFinal,
    System.Collections.Generic.IReadOnlyList<Media.MediaFault> MediaFaults)
{
    /// <summary>
    /// Starts at Revision 1, so every later snapshot must carry a Revision above 1 to keep the
    /// strictly-increasing contract. This pre-run placeholder reports content as both ready and
    /// final, and its fault list is MediaFault.None rather than null.
    /// </summary>
    public static CompositionState Empty { get; } =
        new(
            Revision: 1,
            Composition: Composition.Empty,
            Frame: FrameResult.Empty,
            Interaction: OblaRo.Graphics.Interaction.InteractionSnapshot.Empty,
            Clocks: ClockSnapshot.Empty,
            ContentReady: true,
            ContentFinal: true,
            MediaFaults: Media.MediaFault.None);
}
