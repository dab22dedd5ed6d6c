/*
 * Represents one page of a DynamicPdfDocument as an image source. Each public call takes a
 * reference on the parent document to reach its shared InputPdf or PdfRasterizer, and releases it
 * when done. GetSizeInternal turns the page's source width and height into a media size through
 * the media context. GetImage draws the page as a PNG at a resolution derived from that size and
 * the requested maximum height.
 */
using System;
using System.IO;
using System.Threading;
using ceTe.DynamicPDF.Rasterizer;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Spatial;

namespace OblaRo.Media;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImageablePdfPage))]
public class DynamicPdfPage : MediaFile<IImageMedia>, IImageablePdfPage
{
    /// <summary>
    /// Keeps the first media size computed by GetSizeInternal; later results do not replace it.
    /// </summary>
    private Size? _size;

    public DynamicPdfPage(IPdfDocument document, int pageNumber, IMediaContext mediaContext) : base(document.Path, mediaContext)
    {
        Guard.IsTrue(pageNumber > 0);

        // Only DynamicPdfDocument is accepted because the page needs its reference-counted
        // handles.
        if (document is not DynamicPdfDocument dynamicDocument)
        {
            throw new ArgumentException("Document must be DynamicPdfDocument");
        }

        Document = dynamicDocument;
        PageNumber = pageNumber;
    }

    /// <summary>
    /// Gets the number of this page in the parent document.
    /// </summary>
    public int PageNumber { get; }

    /// <summary>
    /// Gets the parent document.
    /// </summary>
    public DynamicPdfDocument Document { get; }

    public override string ToString()
    {
        // Diagnostic text is built from a partial form of the path plus the page number.
        var path = FileManager.GetPartialPath(Path, -3, out var _);

        return this.ToDiagnostic(path, PageNumber);
    }

    /// <inheritdoc />
    IPdfDocument IPdfPage.Document => Document;

    /// <inheritdoc />
    public Size GetDimensions()
    {
        if (!Document.TryHoldReferenceIfFileExists(out var referenceCountingToken, out var _, out var inputPdf))
        {
            throw new FileNotFoundException();
        }

        using var _ = referenceCountingToken;

        // Only the media size is kept; GetSourceDimensions takes the other half of the same tuple.
        var (size, _) = GetSizeInternal(inputPdf);

        return size;
    }

    /// <inheritdoc />
    public Size GetSourceDimensions()
    {
        if (!Document.TryHoldReferenceIfFileExists(out var referenceCountingToken, out var _, out var inputPdf))
        {
            throw new FileNotFoundException();
        }

        using var _ = referenceCountingToken;

        var (_, sourceSize) = GetSizeInternal(inputPdf);

        return sourceSize;
    }

    /// <inheritdoc />
    public Raster GetImage(IImageParameters parameters, int maxVerticalResolution = Constants.MediaMaxVerticalResolutionDefault, CancellationToken token = default)
    {
        // Runs the file check and confirms the document has this page before any drawing.
        VerifyFile(token);
        token.ThrowIfCancellationRequested();

        // This reference is held for the whole draw; the second one, taken next, is the one that
        // hands back the rasterizer.
        using var __ = Document.HoldReference(token);

        if (!Document.TryHoldReferenceIfFileExists(out var referenceCountingToken, out var rasterizer, out var _, token))
        {
            throw new InvalidOperationException();
        }

        using var _ = referenceCountingToken;

        token.ThrowIfCancellationRequested();

        Raster? raster = null;

        try
        {
            var size = GetDimensions();
            var height = maxVerticalResolution;
            // The width follows the page's media aspect: a height of 2000 with a ratio of 0.5
            // gives a width of 1000.
            var width = (height * size.Aspect.Ratio).ToInt32();

            var resolution = new SizeI(width, height);
            // The requested size is snapped to the nearest resolution the media context offers
            // before drawing.
            resolution = MediaContext.GetNearestMediaResolution(resolution);

            // Both limits use the larger side of that resolution, so the longer edge of the page
            // sets the bound.
            var imageSize = new MaxImageSize(resolution.LargestDimension, resolution.LargestDimension, UnitType.Pixel);
            var imageFormat = new PngImageFormat(PngColorFormat.Rgb)
            {
                AntiAliasing = true
            };

            // Page numbers are 1-based while the rasterizer's page list is 0-based.
            var pdfRasterizerPage = rasterizer.Pages[PageNumber - 1];
            var bytes = pdfRasterizerPage.Draw(imageFormat, imageSize);
            var memoryStream = new MemoryStream(bytes);

            // Resolution is read back from the PNG bytes, so the raster reports the size actually
            // drawn rather than the one requested.
            raster = new Raster
            {
                Resolution = MediaContext.ImageToolkit.Rasterizer.GetSize(memoryStream),
                Encoding = RasterEncoding.Png,
                PixelFormat = RasterPixelFormat.Bgra8888,
                Stream = memoryStream
            };

            return raster;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged and does not pass through the PDF exception
            // helper.
            raster?.Dispose();
            throw;
        }
        catch (Exception ex)
        {
            raster?.Dispose();
            // Other errors go to the helper first; the rethrow means the method never falls
            // through without a result.
            PdfExceptionHelper.HandleException(ex);
            throw;
        }
    }

    protected (Size, Size) GetSizeInternal(InputPdf inputPdf)
    {
        // Here too the 1-based page number becomes a 0-based index.
        var pageInfo = inputPdf.Pages[PageNumber - 1];

        var sourceDimensions = new Size((float)pageInfo.Width, (float)pageInfo.Height);

        // The source size stays in the PDF's own units, while the media size comes from the
        // context for the same aspect ratio.
        var mediaSize = MediaContext.GetMediaSizeInPoints(new Aspect(sourceDimensions.Width, sourceDimensions.Height));
        _size ??= mediaSize;
        return (mediaSize, sourceDimensions);
    }

    /// <inheritdoc />
    protected override void VerifyFile(CancellationToken token = default)
    {
        base.VerifyFile(token);

        if (!Document.TryHoldReferenceIfFileExists(out var referenceCountingToken, out var _, out var pdf, token))
        {
            // A missing file is reported here as a format error.
            throw new FileFormatException("Invalid PDF format.");
        }

        using var _ = referenceCountingToken;

        try
        {
            // A page number beyond the page count goes through the exception helper like any
            // library error.
            if (pdf.Pages.Count < PageNumber)
            {
                throw new Exception("PDF does not contain a page " + PageNumber);
            }
        }
        catch (Exception ex)
        {
            PdfExceptionHelper.HandleException(ex);
        }
    }
}
