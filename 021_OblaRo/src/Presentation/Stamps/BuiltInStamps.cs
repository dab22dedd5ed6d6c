namespace OblaRo.Presentation.Stamps;

/// <summary>
///     The built-in stamps.
/// </summary>
public static class BuiltInStamps
{
    /// The default stamp — the check mark.
    public static StampDefinition Default => Check;

    /// A check mark.
    public static StampDefinition Check { get; } = new("check", "Check Mark", Geometries.Check, true);

    /// <summary>
    /// Built-in ids are fixed lowercase words; Find matches them exactly and case-sensitively.
    /// </summary>
    public static StampDefinition X { get; } = new("x", "X", Geometries.X, true);

    public static StampDefinition NoSymbol { get; } = new("no-symbol", "No Symbol", Geometries.NoSymbol, true);

    public static StampDefinition Yes { get; } = new("yes", "Yes", Geometries.Yes, true);

    public static StampDefinition No { get; } = new("no", "No", Geometries.No, true);

    public static StampDefinition True { get; } = new("true", "True", Geometries.True, true);

    public static StampDefinition False { get; } = new("false", "False", Geometries.False, true);

    /// Every built-in stamp.
    public static IReadOnlyList<StampDefinition> All { get; } =
        [Check, X, NoSymbol, Yes, No, True, False];

    /// Find the built-in with this identifier, or null.
    public static StampDefinition? Find(string id)
    {
        // A linear scan over the seven entries; an unknown id, including a custom one, returns
        // null.
        foreach (StampDefinition stamp in All)
            if (stamp.Id == id)
                return stamp;

        return null;
    }
}
