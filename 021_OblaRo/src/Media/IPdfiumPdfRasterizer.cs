namespace OblaRo.Media;

/// <summary>
/// The PDF rasterizer backed by Pdfium, registered under its own name beside <see cref="IPdfRasterizer" />.
/// </summary>
public interface IPdfiumPdfRasterizer : IPdfRasterizer
{
}
