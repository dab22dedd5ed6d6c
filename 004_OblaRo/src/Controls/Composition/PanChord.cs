namespace OblaRo.Controls.Composition;

/// <summary>
/// Answers whether the designer's pan chord modifier is down.
/// </summary>
public static class PanChord
{
    /// <summary>
    /// Returns true while the pan chord is held. Left unset, there is no chord.
    /// </summary>
    public static Func<bool>? Probe { get; set; }
}
