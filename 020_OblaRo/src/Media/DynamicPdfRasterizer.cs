/*
 * Rasterizes single PDF pages to PNG and reports page sizes, each within a short-lived session. A
 * session opens an InputPdf from a path or a stream, builds a PdfRasterizer over it and disposes
 * both when it ends. The public overloads open a session, make one call and close it. Rasterize
 * draws the requested page within the options' resolution and reads the size of the resulting PNG
 * back through the injected image rasterizer.
 */
using System;
using System.IO;
using ceTe.DynamicPDF.Rasterizer;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// One shared instance serves both the generic and the DynamicPDF-specific rasterizer interfaces.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, [typeof(IPdfRasterizer), typeof(IDynamicPdfRasterizer)])]
public class DynamicPdfRasterizer(IImageRasterizer imageRasterizer) : IDynamicPdfRasterizer
{
    private IImageRasterizer _imageRasterizer = imageRasterizer;

    /// <inheritdoc />
    public IPdfRasterizerSession BeginSession(string pdfPath)
    {
        // The caller owns the returned session and must dispose it to release the PDF handles.
        return new DynamicPdfRasterizerSession(pdfPath);
    }

    /// <inheritdoc />
    public IPdfRasterizerSession BeginSession(Stream pdfStream)
    {
        return new DynamicPdfRasterizerSession(pdfStream);
    }

    /// <inheritdoc />
    public bool CanHandle(string docPath)
    {
        // Decided by extension only; the file content is not inspected.
        return PathHelper.HasExtension(docPath, ".pdf");
    }

    /// <inheritdoc />
    public bool CanHandle(Stream input)
    {
        // Any stream is accepted without inspection.
        return true;
    }

    /// <inheritdoc />
    public Size GetSize(string docPath, int pageNumber)
    {
        using IPdfRasterizerSession session = BeginSession(docPath);

        return session.GetPageSize(pageNumber);
    }

    /// <inheritdoc />
    public Size GetSize(Stream inputStream, int pageNumber)
    {
        using IPdfRasterizerSession session = BeginSession(inputStream);

        return session.GetPageSize(pageNumber);
    }

    /// <inheritdoc  />
    public Raster Rasterize(string pdfPath, DocumentRasterizerOptions options)
    {
        using IPdfRasterizerSession session = BeginSession(pdfPath);

        // The returned raster's stream wraps the byte array that Draw returned, so it outlives the
        // disposal of this session.
        return Rasterize(session, options);
    }

    /// <inheritdoc />
    public Raster Rasterize(Stream pdfStream, DocumentRasterizerOptions options)
    {
        using IPdfRasterizerSession session = BeginSession(pdfStream);

        return Rasterize(session, options);
    }

    public Raster Rasterize(IPdfRasterizerSession session, DocumentRasterizerOptions options)
    {
        try
        {
            // Only sessions from this class carry the PdfRasterizer needed to draw.
            if (session is not DynamicPdfRasterizerSession dynamicPdfRasterizerSession)
            {
                throw new InvalidOperationException();
            }

            // Both limits use the larger side of the requested resolution, so the longer page edge
            // sets the bound.
            var imageSize = new MaxImageSize(options.Resolution.LargestDimension, options.Resolution.LargestDimension, UnitType.Pixel);
            var imageFormat = new PngImageFormat(PngColorFormat.Rgb)
            {
                AntiAliasing = options.AntiAliasing
            };

            // options.PageNumber is 1-based; the rasterizer's pages are 0-based.
            var pdfRasterizerPage = dynamicPdfRasterizerSession.Rasterizer.Pages[options.PageNumber - 1];

            if (pdfRasterizerPage == null)
            {
                throw new RasterizerException("Failed to find PDF page.");
            }

            var bytes = pdfRasterizerPage.Draw(imageFormat, imageSize);
            var memoryStream = new MemoryStream(bytes);
            // Resolution is measured from the PNG itself, so it reports what Draw produced.
            var resolution = _imageRasterizer.GetSize(memoryStream);

            return new Raster
            {
                Resolution = resolution,
                Encoding = RasterEncoding.Png,
                PixelFormat = RasterPixelFormat.Rgb,
                Stream = memoryStream
            };
        }
        catch (PdfRasterizerException ex)
        {
            // A PdfRasterizerException is wrapped into a RasterizerException that keeps it as the
            // inner exception.
            throw new RasterizerException("An error ocurred while rasterizing the PDF.", ex);
        }
    }

    private class DynamicPdfRasterizerSession : Disposable, IPdfRasterizerSession
    {
        /// <summary>
        /// A session built from a stream has no Path.
        /// </summary>
        public DynamicPdfRasterizerSession(Stream pdfStream) : this(new InputPdf(pdfStream)) { }

        public DynamicPdfRasterizerSession(string pdfPath) : this(new InputPdf(pdfPath))
        {
            Path = pdfPath;
        }

        public DynamicPdfRasterizerSession(InputPdf pdf)
        {
            InputPdf = pdf;
            // The page count is read once when the session opens and is then used for range
            // checks.
            PageCount = pdf.Pages.Count;
            Rasterizer = new PdfRasterizer(InputPdf);
        }

        public Size GetPageSize(int pageNumber)
        {
            // The 1-based page number becomes an index checked against 0 and PageCount - 1, so
            // page 1 is index 0.
            int pageIndex = pageNumber - 1;
            int pageCount = PageCount ?? 1;

            if (!pageIndex.IsBetween(0, pageCount - 1))
            {
                throw new ArgumentOutOfRangeException(nameof(pageNumber));
            }

            var page = InputPdf.Pages[pageIndex];

            // Width and height come in the PDF's own units and are converted to float.
            return new((float)page.Width, (float)page.Height);
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Only explicit disposal releases the handles; the finalizer path leaves them alone.
            if (!disposing)
            {
                return;
            }

            // The rasterizer is disposed before the InputPdf it was built on.
            Rasterizer.Dispose();
            InputPdf.Dispose();
        }

        public int? PageCount { get; }

        public PdfRasterizer Rasterizer { get; }

        public InputPdf InputPdf { get; }

        public string? Path { get; }
    }
}
