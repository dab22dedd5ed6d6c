/*
 * Turns PDF pages into rasters from a path, a stream or an open session; CanHandle lets a caller
 * test an input first, and one session can serve several Rasterize calls.
 */
namespace OblaRo.Media;

/// <summary>
/// Renders pages of PDF documents into rasters.
/// </summary>
public interface IPdfRasterizer
{
    bool CanHandle(string docPath);

    bool CanHandle(Stream input);

    IPdfRasterizerSession BeginSession(string pdfPath);

    IPdfRasterizerSession BeginSession(Stream pdfStream);

    Raster Rasterize(string pdfPath, DocumentRasterizerOptions options);

    Raster Rasterize(Stream pdfStream, DocumentRasterizerOptions options);

    Raster Rasterize(IPdfRasterizerSession session, DocumentRasterizerOptions options);
}
