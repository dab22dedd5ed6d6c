using OblaRo.IO;
using OblaRo.Threading;
using System.Threading;

namespace OblaRo.Media
{
    /// <summary>
    /// Represents a PDF document. A <c>PdfDocument</c> object is used to trigger the loading of a
    /// .pdf file so that it is ready for faster display during playback through one of the
    /// <c>PdfPage</c> objects it contains. A PDF file can consist of one or more pages and each may
    /// have a different size. Color and grayscale pages are supported; other color models, e.g., CMYK,
    /// are not supported. There is no provision in a PdfDocument object, or <c>PdfPage</c> objects it
    /// provides, for setting the overall size of the page — it is determined by the .pdf file itself.
    /// </summary>
    public interface IPdfDocument : IFile, IReferenceCounter
    {
        /// <summary>
        /// Opens the document.
        /// </summary>
        void Open(CancellationToken token);

        /// <summary>
        /// Closes the document.
        /// </summary>
        void Close();

        /// <summary>
        /// Gets a page from the document.
        /// </summary>
        IPdfPage GetPage(int pageNumber, CancellationToken token = default);

        /// <summary>
        /// Gets the number of pages in the document.
        /// </summary>
        int GetPageCount(CancellationToken token = default);

        /// <summary>
        /// Gets the <c>Core.IMediaContext</c> responsible for the media item.
        /// </summary>
        IMediaContext MediaContext { get; }
    }
}
