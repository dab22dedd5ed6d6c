namespace OblaRo.Media;

/// <summary>
/// The PDF rasterizer on the DynamicPDF rasterizer library.
/// </summary>
public interface IDynamicPdfRasterizer : IPdfRasterizer
{
}
