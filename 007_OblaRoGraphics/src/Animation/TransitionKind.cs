namespace OblaRo.Graphics.Animation;

public enum TransitionKind
{
    /// <summary>Moves from the visual's value to the patch's over the transition.</summary>
    ToPatch,
    /// <summary>Starts at the patch's value and returns to the visual's own; the patch then no longer applies.</summary>
    FromPatch,
}
