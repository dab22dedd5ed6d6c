using ceTe.DynamicPDF.Rasterizer;

namespace OblaRo.Media;

/// <summary>
/// Turns a failure of the DynamicPDF rasterizer into the PDF exceptions the media registrar handles.
/// </summary>
internal static class PdfExceptionHelper
{
    /// <summary>
    /// Throws <see cref="PdfFormatUnsupportedException"/> for a PDF the rasterizer can't read or draw; returns
    /// for any other failure, which the caller handles.
    /// </summary>
    public static void HandleException(Exception exception)
    {
        if (exception is PdfRasterizerException)
            throw new PdfFormatUnsupportedException(exception);
    }
}
