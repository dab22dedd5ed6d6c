using System;
using System.IO;

namespace OblaRo.Services.TextRecognition;

/// <summary>Extracts a PDF's pre-existing text layer, page by page.</summary>
public interface IPdfTextExtractor
{
    /// <summary>
    /// Opens a PDF for text extraction. The extractor reads the stream; the caller keeps owning
    /// (and disposing) it independently of the session.
    /// </summary>
    /// <exception cref="PdfContentLockedException">Thrown when the PDF is password-protected.</exception>
    /// <exception cref="PdfUnreadableException">Thrown when the PDF cannot be read at all.</exception>
    IPdfTextSession Open(Stream pdf);
}

/// <summary>An open PDF's text, readable one page at a time without a whole-document transcript.</summary>
public interface IPdfTextSession : IDisposable
{
    /// <summary>
    /// Valid page numbers run from 1 to PageCount inclusive.
    /// </summary>
    int PageCount { get; }

    // pageNumber is 1-based.
    PdfPageText GetPage(int pageNumber);
}

/// <summary>
/// Records where a page's words came from, so callers can weigh OCR against the embedded text.
/// </summary>
public enum PageWordsSource
{
    /// <summary>Words recognized by an OCR engine.</summary>
    Ocr,
    /// <summary>The PDF's own text layer. Only as good as the generator wrote, and empty when there is no text layer.</summary>
    TextLayer,
}
