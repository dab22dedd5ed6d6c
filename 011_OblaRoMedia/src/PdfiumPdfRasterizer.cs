/*
 * Renders one page of a PDF to an in-memory PNG raster with the PDFtoImage library, working from
 * sessions that hold the PDF bytes. The path and stream overloads each open a short-lived session,
 * dispose it after the call, and delegate to the session overload. The injected image rasterizer
 * then reads the PNG back to get its pixel size.
 */
using OblaRo.IO;
using PDFtoImage;

namespace OblaRo.Media;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IPdfRasterizer), typeof(IPdfiumPdfRasterizer))]
public partial class PdfiumPdfRasterizer: IPdfiumPdfRasterizer
{

    private IImageRasterizer _imageRasterizer;
    public PdfiumPdfRasterizer(IImageRasterizer imageRasterizer) 
    { 
        this._imageRasterizer = imageRasterizer;
    }

    public IPdfRasterizerSession BeginSession(string pdfPath)
    {
        return new PdfiumRasterizerSession(pdfPath);
    }

    public IPdfRasterizerSession BeginSession(Stream pdfStream)
    {
        return new PdfiumRasterizerSession(pdfStream);
    }

    public bool CanHandle(string docPath)
    {
        return PathHelper.HasExtension(docPath, ".pdf");
    }

    public bool CanHandle(Stream input)
    {
        return true;
    }

    public Raster Rasterize(string pdfPath, DocumentRasterizerOptions options)
    {
        using var session = BeginSession(pdfPath);
        return Rasterize(session, options);
    }

    public Raster Rasterize(Stream pdfStream, DocumentRasterizerOptions options)
    {
        using var session = BeginSession(pdfStream);
        return Rasterize(session, options);
    }

    public Raster Rasterize(IPdfRasterizerSession session, DocumentRasterizerOptions options)
    {


        try
        {
            // Only sessions created by this class work here. Any other implementation throws, and
            // that exception is wrapped below like every other failure.
            var pdfSession = session as PdfiumRasterizerSession ?? throw new InvalidOperationException();

            var renderOptions = new RenderOptions()
            {
                Height = options.Resolution.Height,
                WithAspectRatio = true,
                AntiAliasing = options.AntiAliasing ? PdfAntiAliasing.All : PdfAntiAliasing.None,
                WithFormFill = false,
                WithAnnotations = true
            };

            // Not disposed here: the stream is handed to the returned Raster, which owns it.
            var memory = new MemoryStream();
            using var stream = pdfSession.CreateReadStream();
            // PageNumber is one-based and is turned into a zero-based index, so page 1 renders
            // index 0. Only the height is fixed; the width follows the page's aspect ratio.
            Conversion.SavePng(memory, stream, options.PageNumber - 1, true, null, renderOptions);
            // Rewinding lets GetSize and the caller read the PNG from its start.
            memory.Position = 0;

            var size = _imageRasterizer.GetSize(memory);

            return new Raster()
            {
                Resolution = size,
                Encoding = RasterEncoding.Png,
                PixelFormat = RasterPixelFormat.Rgba8888,
                Stream = memory
            };
        }
        catch (Exception e)
        {
            throw new RasterizerException("An error ocurred while rasterizing the PDF.", string.Empty, e);
        }
    }



}
