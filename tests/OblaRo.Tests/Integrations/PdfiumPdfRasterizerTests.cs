/*
 * Checks the PDF rasterizer resolved from its assembly's registrations. A session reports the page
 * count and page sizes, Rasterize renders one page to a PNG at a requested size, and bytes that
 * are not a PDF fail with RasterizerException. Each test instance writes its PDF into its own temp
 * folder, which Dispose deletes.
 */
using Autofac;
using OblaRo.Media;
using OblaRo.Spatial;
using SkiaSharp;

namespace OblaRo.Tests.Integrations;

public sealed class PdfiumPdfRasterizerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("OblaRo.Tests.").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>Reads an encoded image's size, as the image rasterizer the container hands in does.</summary>
    private sealed class SkiaSizes : IImageRasterizer
    {
        public bool CanHandle(string imagePath) => true;
        public bool CanHandle(Stream input) => true;
        public SizeI GetSize(string imagePath) => throw new NotSupportedException();
        /// <summary>
        /// Reads the size through an SKCodec without disposing the input, then rewinds the input so
        /// the caller can read it again.
        /// </summary>
        public SizeI GetSize(Stream input)
        {
            using var codec = SKCodec.Create(new SKManagedStream(input, false));
            input.Position = 0;
            return new SizeI(codec.Info.Width, codec.Info.Height);
        }
        public Raster Rasterize(string inputPath, SizeI? maxResolution = null) => throw new NotSupportedException();
        public Raster Rasterize(Stream input, SizeI? maxResolution = null) => throw new NotSupportedException();
    }

    private static IPdfRasterizer Resolve()
    {
        var builder = new ContainerBuilder();
        builder.Register(typeof(PdfiumPdfRasterizer).Assembly);
        // Registered after the assembly, so Autofac resolves this rather than any image rasterizer
        // the assembly registers.
        builder.RegisterType<SkiaSizes>().As<IImageRasterizer>();
        return builder.Build().Resolve<IPdfRasterizer>();
    }

    /// <summary>A Letter page with a black square in its top-left quarter, then an A5 page.</summary>
    private string CreatePdf()
    {
        var path = Path.Combine(_folder, "made.pdf");
        using (var document = SKDocument.CreatePdf(path))
        {
            var canvas = document.BeginPage(612, 792);
            // The black rectangle covers the top-left quarter of the 612 by 792 page.
            canvas.DrawRect(0, 0, 306, 396, new SKPaint { Color = SKColors.Black });
            document.EndPage();
            document.BeginPage(420, 595);
            document.EndPage();
        }

        return path;
    }

    [Fact]
    public void ReportsPagesAndSizesAndRendersAPageToAnImage()
    {
        var rasterizer = Resolve();
        using var session = rasterizer.BeginSession(CreatePdf());

        Assert.Equal(2, session.PageCount);
        // Pages are numbered from 1; page 2 is the A5 page, 420 by 595 points.
        var a5 = session.GetPageSize(2);
        Assert.Equal(420, a5.Width, 0.5f);
        Assert.Equal(595, a5.Height, 0.5f);

        // A zero width with a height of 396 lets the page's aspect ratio set the width: 612 × 396
        // / 792 = 306, so the page renders at half scale.
        using var raster = rasterizer.Rasterize(session, new DocumentRasterizerOptions(new SizeI(0, 396), PageNumber: 1));
        Assert.Equal(RasterEncoding.Png, raster.Encoding);
        Assert.Equal(new SizeI(306, 396), raster.Resolution);
        using var bitmap = SKBitmap.Decode(raster.Stream);
        // At half scale the black quarter covers 153 by 198 px, so (50, 50) is black and (250,
        // 350) is white page.
        Assert.Equal(SKColors.Black, bitmap.GetPixel(50, 50));
        Assert.Equal(SKColors.White, bitmap.GetPixel(250, 350));
    }

    [Fact]
    public void AFileThatIsNoPdfFailsAsARasterizerError()
    {
        var rasterizer = Resolve();
        // Opening a session on arbitrary bytes does not fail; the error appears only when a page
        // is rasterized.
        using var session = rasterizer.BeginSession(new MemoryStream("not a pdf"u8.ToArray()));

        Assert.Throws<RasterizerException>(() => rasterizer.Rasterize(session, new DocumentRasterizerOptions(new SizeI(0, 100))));
    }
}
