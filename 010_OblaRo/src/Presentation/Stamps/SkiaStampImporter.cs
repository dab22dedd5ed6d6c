using SkiaSharp;

namespace OblaRo.Presentation.Stamps;

[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IStampImporter) })]
public sealed class SkiaStampImporter : IStampImporter
{
    /// <summary>
    /// Imports an SVG document or inline path data as flattened, parametric polygons.
    /// </summary>
    public StampImportResult Import(string svgOrPathData)
        => SvgStampFlattener.Flatten(svgOrPathData);

    /// <summary>
    /// Builds a stamp from text in the requested font.
    /// </summary>
    public StampImportResult FromText(TextStampRequest request)
    {
        // A blank or whitespace family name means Source Sans.
        var family = OblaRo.Media.FontFamily.Create(
            string.IsNullOrWhiteSpace(request.FontFamily)
                ? OblaRo.Media.FontFamily.SourceSans.PersistedName
                : request.FontFamily);

        // Only two weights are requested, Bold or Normal.
        var weight = request.IsBold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
        // GetTypeface can return null, for example when a bundled file is missing. Skia's default
        // face is used then, so FromText always receives a typeface.
        var typeface = SkiaFontManager.GetTypeface(family, weight, request.IsItalic)
            ?? SKTypeface.Default;

        return SvgStampFlattener.FromText(request.Text, typeface, request.Border);
    }

}
