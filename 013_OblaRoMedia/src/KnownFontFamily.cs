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
    Barcode
}
