using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;

namespace OblaRo.Plugins;

/// <summary>
/// Renders a record for an image script.
/// <list type="bullet">
/// <item>A PDF page cropped to its content is rasterized directly, at the size the options
/// give.</item>
/// <item>Anything else is rendered by the application's media renderer.</item>
/// </list>
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IPluginImaging))]
public class PluginImaging : IPluginImaging, IDisposable
{
    private readonly ICaseProvider _caseProvider;
    private readonly Lazy<IMediaContext> _mediaContext;
    private readonly Func<IMediaContentRasterizer> _rasterizerFactory;
    private ICaseContext? _case;
    private IMediaContentRasterizer? _rasterizer;

    /// <param name="rasterizerFactory">Creates the media renderer, on the first render that
    /// needs it.</param>
    public PluginImaging(ICaseProvider caseProvider, Lazy<IMediaContext> mediaContext,
        Func<IMediaContentRasterizer> rasterizerFactory)
    {
        _caseProvider = caseProvider;
        _mediaContext = mediaContext;
        _rasterizerFactory = rasterizerFactory;
    }

    /// <summary>Renders the record, returning its picture.</summary>
    /// <exception cref="ArgumentException">A mistake in the script: an unknown record, a page the
    /// document does not have, or an option it cannot give effect to.</exception>
    /// <exception cref="InvalidOperationException">A record that cannot be rendered.</exception>
    public PluginImage Render(string idOrBarcode, PluginImageOptions options, CancellationToken cancellationToken)
    {
        // The case is held once and kept for the life of this instance, and Dispose releases it.
        if (_case == null && !_caseProvider.TryHold(out _case))
            throw new InvalidOperationException("No case is open.");

        var caseContext = _case;
        // The work runs on the thread pool and is waited on synchronously. That way the async
        // repository and renderer calls do not resume on the caller's context.
        return Task.Run(async () =>
        {
            Size? pointSize = null;
            IMediaRecord record;

            // The repository is only open while the record is resolved and PDF paths are found.
            // The host render after it is given the case's repository instead.
            using (var repository = await caseContext.Repository.OpenRead(RepositoryOpenOptions.Speculative))
            {
                record = await PluginRecordResolver.Require(repository, idOrBarcode);
                if (record is Document document)
                    return RenderFilePage(document, options);

                if (options.Page is not null)
                    throw new ArgumentException(
                        $"The page option names a page of a document's file; '{record.Barcode}' is {PluginRecordResolver.Describe(record.MediaType)}.");

                RequireRenderable(record);
                RequireVideo(record);
                // Rotation and uncropped canvases cannot be handled by direct rasterizing. For
                // those, only the page size in points is read here, so that dpi can still size the
                // host render.
                if (record is Page page && TryFindPdf(page, out var pdfPath))
                {
                    var rotation = page.Attributes?.RotationDegrees ?? 0;
                    // Cropped to its content and unrotated, a PDF page is rasterized directly;
                    // otherwise the media renderer draws it, at the page's size in points.
                    if (options.CropToContent && rotation == 0)
                        return RasterizePdfPage(pdfPath, page.GetPageNumberInFile(), options, page.Barcode);

                    // When the size cannot be read the result is null. With dpi set, RenderOnHost
                    // then refuses with an ArgumentException.
                    pointSize = PointSize(pdfPath, page.GetPageNumberInFile(), rotation);
                }
            }

            return await RenderOnHost(record, caseContext, options, pointSize, cancellationToken);
        }, cancellationToken).GetAwaiter().GetResult();
    }

    /// <summary>A page of a document's own file, which must be a PDF, rasterized directly.</summary>
    private PluginImage RenderFilePage(Document document, PluginImageOptions options)
    {
        if (options.Page is not { } page)
            throw new ArgumentException($"'{document.Barcode}' is a document — pass one of its pages (e.g. '{document.Barcode}.1'), or {{ page: n }} for a page of its file.");

        if (!options.CropToContent)
            throw new ArgumentException("A page of a document's file is rendered as the file has it; pass a page record to render it on a canvas.");
        if (!document.TryFindExistingMediaPath(out var filePath))
            throw new InvalidOperationException($"No file exists for '{document.Barcode}'.");
        if (!PluginMediaReader.IsPdfFilename(filePath))
            throw new InvalidOperationException($"'{document.Barcode}' is not backed by a PDF file — pass one of its pages (e.g. '{document.Barcode}.1').");

        return RasterizePdfPage(((IPathResolver)_mediaContext.Value.FileManager).PreparePath(filePath), page, options, document.Barcode);
    }

    /// <summary>Refuses a script record, which has no picture of its own.</summary>
    internal static void RequireRenderable(IMediaRecord record)
    {
        if (record is IScriptRecord)
            throw new InvalidOperationException($"'{record.Barcode}' is {PluginRecordResolver.Describe(record.MediaType)} — render one of its scenes (oblaro.case.scenes.forScript).");
    }

    /// <summary>Refuses a segment, or a clip of one, whose media file is audio.</summary>
    private static void RequireVideo(IMediaRecord record)
    {
        // A clip is checked through its parent segment, whose file holds the media.
        var segment = record as ISegmentRecord ?? (record as Clip)?.Parent;

        if (segment is IMediaRecordWithFile w
            && w.TryFindExistingMediaPath(out var path) && PathHelper.IsAudioPath(path))
            throw new InvalidOperationException($"'{record.Barcode}' is audio ({Path.GetFileName(path)}) — there is no picture of it.");
    }

    /// <param name="path">The prepared path of the page's file, set when it is a PDF.</param>
    private bool TryFindPdf(Page page, out string path)
    {
        path = "";
        if (!page.TryFindExistingMediaPath(out var filePath))
            throw new InvalidOperationException($"No file exists for '{page.Barcode}'.");
        if (!PluginMediaReader.IsPdfFilename(filePath))
            return false;

        path = ((IPathResolver)_mediaContext.Value.FileManager).PreparePath(filePath);
        return true;
    }

    private PluginImage RasterizePdfPage(string path, int pageNumber, PluginImageOptions options, string barcode)
    {
        var rasterizer = _mediaContext.Value.PdfToolkit.Rasterizer;
        using var session = rasterizer.BeginSession(path);
        // The page number is checked before the page size is read, and the message gives the
        // file's page count.
        if (pageNumber < 1 || pageNumber > session.PageCount)
            throw new InvalidOperationException($"'{barcode}' is page {pageNumber} of a file with {session.PageCount} pages; page numbers start at 1.");

        var pageSize = session.GetPageSize(pageNumber);
        // The height passes through Math.Max(1, …) so that a page with zero height cannot cause a
        // division by zero.
        var pixels = options.ContentSize(pageSize.Width / Math.Max(1d, pageSize.Height), pageSize);
        using var raster = rasterizer.Rasterize(session, new DocumentRasterizerOptions(pixels, pageNumber, AntiAliasing: true));
        return ToImage(raster, options);
    }

    /// <summary>The size of a page of a PDF in points, swapped for a page rotated by a quarter
    /// turn. <c>null</c> when the page cannot be read.</summary>
    private Size? PointSize(string path, int pageNumber, float rotationDegrees)
    {
        try
        {
            using var session = _mediaContext.Value.PdfToolkit.Rasterizer.BeginSession(path);
            var size = session.GetPageSize(pageNumber);
            // Any odd multiple of 90 degrees, including a negative one such as −90 or 270, swaps
            // width and height. Angles are rounded to the nearest quarter turn.
            return Math.Abs(Math.Round(rotationDegrees / 90)) % 2 == 1
                ? new Size(size.Height, size.Width)
                : size;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Renders through the application's media renderer, so what a script is given is
    /// what the application shows.</summary>
    private async Task<PluginImage> RenderOnHost(IMediaRecord record, ICaseContext caseContext,
        PluginImageOptions options, Size? pointSize, CancellationToken cancellationToken)
    {
        var (height, aspect) = options.Canvas();
        // dpi sizes a PDF page to that resolution: the height follows the page, and the canvas is
        // at least as wide as the page.
        if (options.Dpi is { } dpi)
        {
            if (pointSize is not { } size)
                throw new ArgumentException("dpi applies to the pages of a PDF — give this record's size as width or height.");

            height = Math.Clamp((int)Math.Round(size.Height / 72.0 * dpi), PluginImageOptions.MinDimension, PluginImageOptions.MaxDimension);
            // The canvas is widened to the page's own shape and never narrowed: a 612×792 page
            // keeps 16:9, while a page wider than 16:9 takes its own ratio.
            aspect = new Aspect(Math.Max(aspect.Ratio, size.Width / Math.Max(1, size.Height)));
        }

        // The renderer is created on the first host render and reused for the rest of this
        // instance's life.
        var rasterizer = _rasterizer ??= _rasterizerFactory();
        // Carries the render's cancellation into the renderer's wait for the record to be ready.
        var status = new ExecutionStatus(cancellationToken);

        async Task<Raster> Render(int pixelHeight, bool cropToContent)
        {
            try
            {
                var content = await rasterizer.RenderRecord(record, caseContext.Repository,
                    new MediaRasterizeOptions { PixelHeight = pixelHeight, Aspect = aspect, CropToContent = cropToContent }, status);
                return content ?? throw new InvalidOperationException($"'{record.Barcode}' ({PluginRecordResolver.Describe(record.MediaType)}) has nothing to show.");
            }
            catch (TimeoutException)
            {
                throw new InvalidOperationException($"'{record.Barcode}' did not become ready to render.");
            }
            catch (MissingMediaException)
            {
                throw new InvalidOperationException(MissingMediaMessage(record));
            }
        }

        // A cropped picture that comes out larger than its canvas is rendered again uncropped, at
        // the canvas the options give; one narrower than a width box is rendered again to fill it.
        var raster = await Render(height, options.CropToContent);
        try
        {
            // The fallback uses the canvas built by the options with cropping off. Width and
            // height together then give it their own aspect.
            if (options.CropToContent && options.Dpi is null
                && OverflowsCanvas(raster.Resolution, height, aspect))
            {
                // The raster is disposed before it is replaced. The finally block disposes
                // whichever raster is current, so a second dispose of the returned raster must be
                // harmless.
                raster.Dispose();
                (height, aspect) = (options with { CropToContent = false }).Canvas();
                raster = await Render(height, false);
                return ToImage(raster, options);
            }

            if (options.CropToContent && options.Dpi is null
                && options.Width is { } boxWide
                && raster.Resolution is var natural
                && Math.Min((double)boxWide / natural.Width,
                    options.Height is { } boxHigh ? (double)boxHigh / natural.Height : double.MaxValue) is var fill
                && Math.Clamp((int)Math.Round(height * fill), PluginImageOptions.MinDimension, PluginImageOptions.MaxDimension) is var filledHeight
                && Math.Abs(filledHeight - height) > 1)
            {
                raster.Dispose();
                raster = await Render(filledHeight, true);
            }

            return ToImage(raster, options);
        }
        finally
        {
            raster.Dispose();
        }
    }

    /// <summary>Says which file is missing when a record's media is gone.</summary>
    internal static string MissingMediaMessage(IMediaRecord record)
    {
        var media = record as IMediaRecordWithFile
            ?? record.FindL2Media() as IMediaRecordWithFile;
        if (media is null)
            return $"The media file of '{record.Barcode}' is missing.";

        var kind = media is ISegmentRecord ? "video file for segment" : "media file for";
        var expected = media.GetAbsoluteFilePath();
        return $"The {kind} '{media.Barcode}' is missing"
            + (expected is not null ? $" (expected at {expected})." : ".");
    }

    /// <summary>
    /// Whether a picture is larger than the canvas it was rendered for, with a pixel of rounding
    /// to spare.
    /// </summary>
    internal static bool OverflowsCanvas(SizeI picture, int canvasHeight, Aspect aspect) =>
        picture.Height > canvasHeight + 1
        || picture.Width > Math.Ceiling(canvasHeight * (double)aspect.Ratio) + 1;

    /// <summary>The rendered raster, as a <see cref="PluginImage"/> in the requested format.</summary>
    internal static PluginImage ToImage(Raster raster, PluginImageOptions options)
    {
        using var stream = new MemoryStream();
        raster.Stream.CopyTo(stream);

        var format = raster.Encoding switch
        {
            RasterEncoding.Png => PluginImageOptions.FormatPng,
            RasterEncoding.Jpeg => PluginImageOptions.FormatJpeg,
            _ => throw new InvalidOperationException($"The renderer returned {raster.Encoding} pixels, which cannot be handed to a script."),
        };
        var image = new PluginImage(stream.ToArray(), raster.Resolution.Width, raster.Resolution.Height, format);

        // The image is re-encoded only when JPEG is asked for and the raster is not already JPEG.
        // A PNG request keeps whatever the renderer returned.
        return options.Format == PluginImageOptions.FormatJpeg && format != PluginImageOptions.FormatJpeg
            ? ToJpeg(image, options.Quality)
            : image;
    }

    /// <summary>Encodes onto white — a JPEG has no alpha channel, and left raw the transparency
    /// would come out black.</summary>
    internal static PluginImage ToJpeg(PluginImage image, int quality)
    {
        using var bitmap = SKBitmap.Decode(image.Bytes)
            ?? throw new InvalidOperationException("The rendered picture could not be decoded for JPEG encoding.");

        // The surface is opaque and cleared to white before the bitmap is drawn, so transparent
        // pixels come out white.
        using var surface = SKSurface.Create(new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        surface.Canvas.Clear(SKColors.White);
        surface.Canvas.DrawBitmap(bitmap, 0, 0);
        surface.Canvas.Flush();

        using var snapshot = surface.Snapshot();
        using var data = snapshot.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(quality, 1, 100))
            ?? throw new InvalidOperationException("The rendered picture could not be encoded as JPEG.");
        return new PluginImage(data.ToArray(), bitmap.Width, bitmap.Height, PluginImageOptions.FormatJpeg);
    }

    /// <summary>Releases the renderer and the case. Rendered pictures already returned go on as
    /// their byte copies.</summary>
    public void Dispose()
    {
        // Each field is cleared before it is disposed, so a second Dispose does nothing.
        if (_rasterizer is { } rasterizer)
        {
            _rasterizer = null;
            rasterizer.Dispose();
        }
        if (_case is { } caseContext)
        {
            _case = null;
            caseContext.Dispose();
        }
    }
}
