using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Threading;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Media
{
    /// <summary>
    /// Provides methods for creating PDF files and page stamping PDF pages with graphics.
    /// </summary>
    public interface IPdfToolkit
    {
        /// <summary>
        /// Warms up Pdfium. Useful to preload the Pdfium binary so it can be used later without startup cost. Can be called from a background thread.
        /// </summary>
        /// <remarks>
        /// Since Pdfium is typically used early during the application shutdown process, this warm-up is used to "pay down the start-up cost".
        /// </remarks>
        void WarmUp();

        /// <summary>
        /// Creates a new PDF with one page per image at <paramref name="outputPdfPath"/>. If the output PDF file
        /// already exists it will be overwritten.
        /// </summary>
        /// <param name="inputImagePaths">The images used to seed the pages of the PDF. Images must be PNG, BMP, or JPEG (otherwise an exception is thrown).</param>
        /// <param name="outputPdfPath">The full path to the new PDF file.</param>
        /// <param name="pageSize">The size of each page in the output PDF in normalized pixels. If <c>null</c> each page is the size of its corresponding input image.</param>
        /// <param name="status">Reports on the progress of the method.</param>
        void CreatePdf(IEnumerable<string> inputImagePaths, string outputPdfPath, Size? pageSize, IExecutionStatus status);

        /// <summary>
        /// Creates a new PDF with one page per page at <paramref name="outputPdfPath"/>. If the output PDF file
        /// already exists it will be overwritten.
        /// </summary>
        /// <param name="inputPdfPages">The edited PDF pages (images and stamps) used to construct the pages of the PDF.</param>
        /// <param name="outputPdfPath">The full path to the new PDF file.</param>
        /// <param name="status">Reports on the progress of the method.</param>
        void CreatePdf(IEnumerable<IEditablePdfPage> inputPdfPages, string outputPdfPath, IExecutionStatus status);

        /// <summary>
        /// Checks whether a PDF document has more than one page, and caches the output (as a <see cref="PdfPageCheckOutcome"/>) in the <see cref="FileAttributes"/> of the record.
        /// </summary>
        Task<PdfPageCheckOutcome> CheckPageCount(Document document, CancellationToken token = default);

        /// <summary>
        /// Gets the <see cref="IPdfRasterizer"/>.
        /// </summary>
        IPdfRasterizer Rasterizer { get; }
    }
}
