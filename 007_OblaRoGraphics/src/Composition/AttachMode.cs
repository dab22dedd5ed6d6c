namespace OblaRo.Graphics.Composition;

/// <summary>
/// What happens to a host's clocks when a composition is attached.
/// </summary>
public enum AttachMode
{
    /// <summary>Clocks keep running; players that stay on screen carry over.</summary>
    PreserveClocks,
    /// <summary>The cue clock restarts at zero.</summary>
    ResetCueClock,
    /// <summary>The timeline and cue clocks restart at zero.</summary>
    ResetAllClocks,
    /// <summary>The mode an attach takes when none is named: <see cref="PreserveClocks"/>.</summary>
    Default = PreserveClocks,
}
