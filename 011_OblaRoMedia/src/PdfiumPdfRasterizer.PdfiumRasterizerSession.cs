using OblaRo.Spatial;
using PDFtoImage;

namespace OblaRo.Media;

partial class PdfiumPdfRasterizer
{

    /// <summary>
    /// Session over one PDF; the bytes are read at most once and every call opens its own read-only
    /// stream over them.
    /// </summary>
    private class PdfiumRasterizerSession : IPdfRasterizerSession
    {

        private readonly Lazy<byte[]> _pdfBytes;
        private int? _pageCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfiumRasterizerSession"/> class.
        /// </summary>
        /// <param name="pdfStream">A readable stream containing the PDF data.</param>
        public PdfiumRasterizerSession(Stream pdfStream)
        {
            // copy the stream to a byte array to avoid locking the stream
            using var memory = new MemoryStream();
            // The stream is consumed here, so the caller can close it right after the constructor
            // returns.
            pdfStream.CopyTo(memory);
            var bytes = memory.ToArray();

            // we wrap the array in a Lazy object to simulate a lazy read because the document is not read until the first API call
            _pdfBytes = new Lazy<byte[]>(() => bytes);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfiumRasterizerSession"/> class.
        /// </summary>
        /// <param name="pdfPath">A path to a PDF file in the file system.</param>
        public PdfiumRasterizerSession(string pdfPath)
        {
            Path = pdfPath;

            // we wrap the array in a Lazy object to simulate a lazy read because the document is not read until the first API call
            _pdfBytes = new Lazy<byte[]>(() => File.ReadAllBytes(pdfPath));
        }

        public Stream CreateReadStream()
        {
            // Each caller gets an independent stream, so page size, page count and rendering never
            // share a position.
            return new MemoryStream(_pdfBytes.Value, writable: false);
        }

        public Size GetPageSize(int pageNumber)
        {
            using var stream = CreateReadStream();
            // Page numbers here are 1-based and PDFtoImage is 0-based, so page 1 maps to index 0.
            var size = Conversion.GetPageSize(stream, pageNumber - 1, true, null);
            return new Size(size.Width, size.Height);
        }

        /// <summary>
        /// Nothing to release: the session holds only a byte array and no open stream.
        /// </summary>
        public void Dispose()
        {
        }

        public string? Path { get; }

        public int? PageCount
        {
            // even though opening a stream is an expensive operation, this value is cached so we only open a stream once per document
            get
            {
                // Counted once per session; later reads return the cached value.
                _pageCount ??= GetPageCount();
                return _pageCount;

                int GetPageCount()
                {
                    using var stream = CreateReadStream();
                    return Conversion.GetPageCount(stream, true, null);
                }
            }
        }

    }
}
