using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Interaction;

using Composition = OblaRo.Graphics.Composition.Composition;

public sealed record InteractionCommit(
    Composition Detached,
    Composition Attached,
    ICompositionHost Host,
    UserAction Action)
{
    /// <summary>
    /// The claim flag takes part in record equality, so a commit compares unequal to an unclaimed
    /// twin once claimed. A `with` copy also carries the flag over, so a copy made after claiming
    /// cannot claim again.
    /// </summary>
    private int _undoRegistrations;

    public bool FoldsIntoPrevious { get; init; }

    // Why: At most one undo registration per commit — the first path to get here
    // wins the claim, and every later claim on the same instance says "already
    // registered". Interlocked because claims may come from different threads.
    public bool TryClaimUndoRegistration() =>
        System.Threading.Interlocked.Exchange(ref _undoRegistrations, 1) == 0;
}
