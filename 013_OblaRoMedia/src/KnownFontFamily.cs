namespace OblaRo.Media;

/// <summary>
/// The font families the application ships or knows by name; <see cref="None"/> marks a custom
/// family resolved by name alone.
/// </summary>
public enum KnownFontFamily
{
    None,
    Arial,
    ArialNarrow,
    CourierNew,
    SourceSans,
    TimesNewRoman,
    Barcode,

    /// <summary>The WPF resources' name for <see cref="SourceSans"/>.</summary>
    SourceSansPro = SourceSans,

    /// <summary>The semi-condensed Source Sans family, which WPF takes from the application's resources.</summary>
    SourceSansProSemiCond = Barcode + 1,
}
