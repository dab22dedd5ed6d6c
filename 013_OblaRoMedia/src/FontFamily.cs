namespace OblaRo.Media;

/// <summary>
/// A logical font-family name used by RichText spans and other text consumers.
/// </summary>
public sealed record FontFamily
{
    public static readonly FontFamily Arial = new(
        "Arial", KnownFontFamily.Arial
    );

    public static readonly FontFamily ArialNarrow = new(
        "Arial Narrow", KnownFontFamily.ArialNarrow
    );

    public static readonly FontFamily CourierNew = new(
        "Courier New", KnownFontFamily.CourierNew
    );

    /// <summary>
    /// "Source Sans 3" is the typeface name, so Create matches it directly; "Source Sans" resolves
    /// only through the alias table.
    /// </summary>
    public static readonly FontFamily SourceSans = new(
        "Source Sans Pro", KnownFontFamily.SourceSans, "Source Sans 3", "Source Sans"
    );

    public static readonly FontFamily TimesNewRoman = new(
        "Times New Roman", KnownFontFamily.TimesNewRoman
    );

    /// <summary>
    /// Kept out of Selectable, so it resolves from saved names but never appears in pickers.
    /// </summary>
    public static readonly FontFamily Barcode = new(
        "Free 3 of 9 Extended", KnownFontFamily.Barcode,
        displayName: "Barcode"
    );

    /// <summary>
    /// Set of family names shown in selection UIs.
    /// </summary>
    public static IReadOnlyList<FontFamily> Selectable { get; } =
        [Arial, ArialNarrow, CourierNew, SourceSans, TimesNewRoman];

    /// <summary>
    /// Selectable plus internal-only entries that should resolve but not appear in pickers.
    /// </summary>
    public static IReadOnlyList<FontFamily> Known { get; } = [.. Selectable, Barcode];

    private readonly string _persistedName;
    private readonly string _typefaceName;
    private readonly string _displayName;
    private readonly KnownFontFamily  _knownFamily;

    /// <summary>
    /// Typeface and display names default to the persisted name when omitted.
    /// </summary>
    private FontFamily(string persistedName, KnownFontFamily knownFamily, string? typefaceName = null, string? displayName = null)
    {
        _persistedName = persistedName;
        _typefaceName = typefaceName ?? persistedName;
        _displayName = displayName ?? persistedName;
        _knownFamily = knownFamily;
    }

    /// <summary>
    /// Resolve a family name to a known family by its persisted or typeface name,
    /// then by alias. Custom names produce a family with no known counterpart.
    /// </summary>
    public static FontFamily Create(string familyName)
    {
        // Trimming lets " Arial " resolve to Arial; a null familyName throws here, which is why
        // CanonicalName filters blanks first.
        string name = familyName.Trim();
        // Persisted and typeface names are checked before aliases, case-insensitively, so an alias
        // never shadows a real name.
        FontFamily? family = Known.FirstOrDefault(k => k.PersistedName.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                                                       k.TypefaceName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (family != null)
            return family;
        // An unmatched name yields a new instance with KnownFontFamily.None, keeping the trimmed
        // name as persisted, typeface and display name.
        return _aliases.TryGetValue(name, out FontFamily? aliased)
            ? aliased
            : new FontFamily(name, KnownFontFamily.None);
    }

    /// <summary>
    /// Canonical UI-facing name for a saved family name. Aliases normalize to the
    /// persisted enum name, custom names pass through unchanged, and blank input
    /// returns null.
    /// </summary>
    public static string? CanonicalName(string? familyName)
        => string.IsNullOrWhiteSpace(familyName)
            ? null
            : Create(familyName).PersistedName;

    /// <summary>
    /// Declared after the static fields it references, so SourceSans is already set when this
    /// initializer runs.
    /// </summary>
    private static readonly Dictionary<string, FontFamily> _aliases = new Dictionary<string, FontFamily>(StringComparer.OrdinalIgnoreCase)
    {
        ["Source Sans"] = SourceSans
    };
    public string PersistedName => _persistedName;
    public string TypefaceName => _typefaceName;

    public string DisplayName => _displayName;

    public KnownFontFamily KnownFamily => _knownFamily;
}
