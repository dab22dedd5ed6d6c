using System.Collections.Concurrent;
using SkiaSharp;

namespace OblaRo;

/// <summary>
/// Registers the bundled fonts with both the Skia typeface table and QuestPDF, so drawing and PDF
/// reports use the same files.
/// </summary>
public static class SkiaFontManager
{
    private static readonly object _lock = new();

    private static bool _hasRegisteredFont;

    public static void RegisterDefaultFonts(OblaRo.IO.IPaths paths)
    {
        using (TimedLocker.Lock(_lock))
        {
            // The flag is set before any registration, so this body runs at most once per process,
            // even if one of the registrations below throws.
            if (!_hasRegisteredFont)
            {
                _hasRegisteredFont = true;
                // Throws InvalidCastException unless the caller's paths object also implements
                // IAppPaths.
                var appPaths = (OblaRo.IO.IAppPaths)paths;
                // Each call registers one file with QuestPDF and with the typeface table; see
                // Register for the order.
                Register(Media.KnownFontFamily.SourceSans, isBold: false, isItalic: false, appPaths.GetDefaultFont().Path);
                Register(Media.KnownFontFamily.SourceSans, isBold: true, isItalic: false, appPaths.GetDefaultFont(Media.FontVariant.Bold).Path);
                Register(Media.KnownFontFamily.SourceSans, isBold: false, isItalic: true, appPaths.GetDefaultFont(Media.FontVariant.Italic).Path);
                Register(Media.KnownFontFamily.SourceSans, isBold: true, isItalic: true, appPaths.GetDefaultFont(Media.FontVariant.BoldItalic).Path);
                Register(Media.KnownFontFamily.ArialNarrow, isBold: false, isItalic: false, appPaths.GetSansCondensedFont().Path);
                Register(Media.KnownFontFamily.ArialNarrow, isBold: true, isItalic: false, appPaths.GetSansCondensedFont(Media.FontVariant.Bold).Path);
                Register(Media.KnownFontFamily.ArialNarrow, isBold: false, isItalic: true, appPaths.GetSansCondensedFont(Media.FontVariant.Italic).Path);
                Register(Media.KnownFontFamily.ArialNarrow, isBold: true, isItalic: true, appPaths.GetSansCondensedFont(Media.FontVariant.BoldItalic).Path);
            }
        }
    }

    /// <summary>
    /// The family/weight/slant-aware replacement for the convenience properties.
    /// Known families resolve through <see cref="Typefaces"/>;
    /// <see cref="OblaRo.Media.KnownFontFamily.Barcode"/> keeps its own embedded face;
    /// unknown families are resolved by name through Skia's font provider.
    /// </summary>
    public static SKTypeface GetTypeface(
        Media.FontFamily family,
        SKFontStyleWeight weight = SKFontStyleWeight.Normal,
        bool isItalic = false)
    {
        // The barcode family never goes through Resolve, because its face comes from an embedded
        // resource, not a registered file.
        if (family.KnownFamily == Media.KnownFontFamily.Barcode)
        {
            // With system fonts on, a missing barcode face yields null. Only the browser path
            // substitutes Source Sans.
            return Barcode ?? (Typefaces.UseSystemFonts
                ? null
                : Typefaces.ResolveDefault(weight, isItalic));
        }

        return Typefaces.Resolve(family, weight, isItalic);
    }

    public static SKTypeface Barcode => _barcode.Value;
    /// <summary>
    /// Matches the resource name by case-insensitive suffix and takes the first match. Returns null
    /// when nothing matches.
    /// </summary>
    static SKTypeface LoadBarcodeTypeface()
    {
        var assembly = typeof(SkiaFontManager).Assembly;
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("fre3of9x.ttf", StringComparison.OrdinalIgnoreCase));
        if (resourceName == null)
            return null;

        using Stream stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
            return null;

        using var data = SKData.Create(stream);
        return SKTypeface.FromData(data);
    }

    /// <summary>
    /// Loaded on first access and only once. A null result is cached as well, so a missing resource
    /// is never looked up again.
    /// </summary>
    private static readonly Lazy<SKTypeface> _barcode = new Lazy<SKTypeface>(LoadBarcodeTypeface);

    /// <summary>
    /// Resolves family/weight/slant triples from the same bundled files the layout
    /// measures with. <c>ArialNarrow</c> falls back to the bundled Source Sans faces
    /// when its own faces are not registered.
    /// </summary>
    public static SkiaTypefaceRegistry Typefaces { get; } = new SkiaTypefaceRegistry();

    private static void RegisterWithReportingEngine(string path)
    {
        // Throws if the file is missing. The stream is disposed once QuestPDF has read it.
        using var data = System.IO.File.OpenRead(path);
        QuestPDF.Drawing.FontManager.RegisterFont(data);
    }

    /// <summary>
    /// We also must register the font with the reporting engine which is what QuestPDF uses
    /// </summary>
    private static void Register(Media.KnownFontFamily family, bool isBold, bool isItalic, string path)
    {
        // QuestPDF goes first, so a missing file throws before the Skia table is touched.
        RegisterWithReportingEngine(path);

        // Feed layout and drawing the same bytes by construction.
        Typefaces.Register(family, isBold, isItalic, SKTypeface.FromFile(path));
    }

    /// <summary>
    /// These return exactly the registered cut, or null. Unlike Resolve, they never fall back to
    /// another cut.
    /// </summary>
    public static SKTypeface SourceSans => Typefaces.Get(Media.KnownFontFamily.SourceSans, isBold: false, isItalic: false);
    public static SKTypeface SourceSansBold => Typefaces.Get(Media.KnownFontFamily.SourceSans, isBold: true, isItalic: false);
    public static SKTypeface SourceSansItalic => Typefaces.Get(Media.KnownFontFamily.SourceSans, isBold: false, isItalic: true);
    public static SKTypeface SourceSansBoldItalic => Typefaces.Get(Media.KnownFontFamily.SourceSans, isBold: true, isItalic: true);
    public static SKTypeface ArialNarrow => Typefaces.Get(Media.KnownFontFamily.ArialNarrow, isBold: false, isItalic: false);
    public static SKTypeface ArialNarrowBold => Typefaces.Get(Media.KnownFontFamily.ArialNarrow, isBold: true, isItalic: false);
    public static SKTypeface ArialNarrowItalic => Typefaces.Get(Media.KnownFontFamily.ArialNarrow, isBold: false, isItalic: true);
    public static SKTypeface ArialNarrowBoldItalic => Typefaces.Get(Media.KnownFontFamily.ArialNarrow, isBold: true, isItalic: true);
}

/// <summary>
/// Exact-weight/slant typeface table. Register the bundled faces explicitly and
/// layout measurement plus drawing can never disagree about the bytes behind a
/// family name.
/// </summary>
public sealed class SkiaTypefaceRegistry
{
    // italic*2 + bold
    private readonly SKTypeface[] _sourceSans = new SKTypeface[4];

    /// <summary>
    /// Uses the same italic*2 + bold slot layout as _sourceSans.
    /// </summary>
    private readonly SKTypeface[] _arialNarrow = new SKTypeface[4];

    /// <summary>
    /// Off only in the browser, where the bundled registrations are the
    /// entire font story: an unregistered name cannot be resolved by the provider,
    /// so the browser must stay on the registered faces.
    /// </summary>
    public bool UseSystemFonts { get; init; } = !System.OperatingSystem.IsBrowser();

    /// <summary>
    /// Any other family gets null, so Register throws for it and Get returns null.
    /// </summary>
    private SKTypeface[] FacesOf(Media.KnownFontFamily family)
        => family switch
        {
            Media.KnownFontFamily.ArialNarrow => _arialNarrow,
            Media.KnownFontFamily.SourceSans => _sourceSans,
            _ => null
        };

    /// <summary>
    /// For example, bold upright is 1, italic regular is 2 and bold italic is 3.
    /// </summary>
    private static int Index(bool bold, bool italic)
        => (bold ? 1 : 0) | (italic ? 2 : 0);

    /// <summary>
    /// Registers a bundled face; <see cref="Nearest"/> still degrades gracefully
    /// if a cut is missing.
    /// </summary>
    public void Register(Media.KnownFontFamily family, bool bold, bool italic, SKTypeface typeface)
    {
        ArgumentNullException.ThrowIfNull(typeface);

        var faces = FacesOf(family)
            ?? throw new ArgumentOutOfRangeException(nameof(family), family,
                "Only the bundled families are registered.");

        // Registering the same slot again replaces the earlier face without disposing it.
        faces[Index(bold, italic)] = typeface;
    }

    /// <summary>
    /// Returns null for an unregistered cut or a non-bundled family.
    /// </summary>
    public SKTypeface Get(Media.KnownFontFamily family, bool isBold, bool isItalic)
        => FacesOf(family)?[Index(isBold, isItalic)];

    /// <summary>
    /// Picks the requested cut, else drops italic, then bold, then takes the
    /// regular cut.
    /// </summary>
    private static SKTypeface Nearest(SKTypeface[] faces, bool bold, bool italic)
        => faces[Index(bold, italic)]
            ?? (italic ? faces[Index(bold, false)] : null)
            ?? (bold ? faces[Index(false, italic)] : null)
            ?? faces[Index(false, false)];

    /// <returns>
    /// <c>null</c> only for a known family whose bundled file is missing on this
    /// device, so a renderer can keep its own last-resort fallback code paths.
    /// </returns>
    public SKTypeface Resolve(
        Media.FontFamily family,
        SKFontStyleWeight weight = SKFontStyleWeight.Normal,
        bool isItalic = false)
    {
        // Anything heavier than Normal (400) counts as bold. Medium (500) therefore picks the bold
        // cut, while Light (300) picks the regular one.
        var isBold = (int)weight > (int)SKFontStyleWeight.Normal;

        switch (family.KnownFamily)
        {
            // Arial Narrow is deliberately not resolved by name: bind the bundle
            // the layout measures with, falling back to Source Sans.
            case Media.KnownFontFamily.ArialNarrow:
                // For bold italic, the lookup tries slots 3, then 1, then 2, then 0. Source Sans
                // is used only when no Arial Narrow cut gives a match.
                return Nearest(_arialNarrow, isBold, isItalic) ?? Nearest(_sourceSans, isBold, isItalic);

            case Media.KnownFontFamily.SourceSans:
                return Nearest(_sourceSans, isBold, isItalic);

            // Other families resolve by name, unless system fonts are unavailable.
            default:
                // The provider receives the exact weight. Only the bundled path reduces it to bold
                // or regular.
                return UseSystemFonts
                    ? SKTypeface.FromFamilyName(
                        family.TypefaceName,
                        weight,
                        SKFontStyleWidth.Normal,
                        isItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright)
                    : Nearest(_sourceSans, isBold, isItalic);
        }
    }

    /// <summary>The family every feature falls back to: Source Sans.</summary>
    public SKTypeface ResolveDefault(SKFontStyleWeight weight = SKFontStyleWeight.Normal, bool isItalic = false)
        => Nearest(_sourceSans, (int)weight > (int)SKFontStyleWeight.Normal, isItalic);

}
