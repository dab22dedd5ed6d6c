using System.Reflection;
using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Presentation.Stamps;
using OblaRo.Printing;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Transcripts;
using SkiaSharp;
using UglyToad.PdfPig;
using Path = System.IO.Path;

namespace OblaRo.Tests.Integrations;

public sealed class SkiaIntegrationTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("OblaRo.Tests.").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The Skia integration's services, registered as the program registers them; what the core
    /// and the shell hand in comes from <paramref name="provide"/>.
    /// </summary>
    private static IContainer Build(Action<ContainerBuilder>? provide = null)
    {
        var builder = new ContainerBuilder();
        builder.Register(typeof(SkiaRasterTrimmer).Assembly);
        provide?.Invoke(builder);
        return builder.Build();
    }

    /// <summary>An interface answered from a table of member names; anything else answers its default.</summary>
    public class Fake : DispatchProxy
    {
        private readonly Dictionary<string, Func<object?[], object?>> _members = new();

        public static T Of<T>(params (string Name, Func<object?[], object?> Answer)[] members) where T : class
        {
            var proxy = Create<T, Fake>();
            foreach (var (name, answer) in members)
                ((Fake)(object)proxy)._members[name] = answer;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var name = method!.Name.StartsWith("get_") ? method.Name[4..] : method.Name;
            if (_members.TryGetValue(name, out var answer))
                return answer(args ?? []);
            var type = method.ReturnType;
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    /// <summary>The shell's context: files only.</summary>
    internal static IOblaRoContext Context(ICaseContext? openCase = null) => Fake.Of<IOblaRoContext>(
        ("FileManager", _ => new FileManager(null!, null!, null!, null!)),
        ("Case", _ => Fake.Of<ICaseProvider>(("TryHold", args =>
        {
            args[0] = openCase;
            return openCase != null;
        }))));

    private static string PageText(string pdf, int page)
    {
        using var document = PdfDocument.Open(pdf);
        return document.GetPage(page).Text;
    }

    /// <summary>The page count, and the first and last pages' sizes in points.</summary>
    private static (int Pages, (double Width, double Height) First, (double Width, double Height) Last) Pages(string pdf)
    {
        using var document = PdfDocument.Open(pdf);
        var first = document.GetPage(1);
        var last = document.GetPage(document.NumberOfPages);
        return (document.NumberOfPages, (first.Width, first.Height), (last.Width, last.Height));
    }

    private string CreateImage(string name, int width, int height, SKColor color)
    {
        var path = Path.Combine(_folder, name);
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>A transparent page image with a red block at (30, 20), 50 by 40 pixels.</summary>
    private string CreatePageImage()
    {
        var path = Path.Combine(_folder, "page.png");
        using var bitmap = new SKBitmap(new SKImageInfo(200, 120, SKColorType.Rgba8888, SKAlphaType.Premul));
        bitmap.Erase(SKColors.Transparent);
        using (var canvas = new SKCanvas(bitmap))
            canvas.DrawRect(SKRect.Create(30, 20, 50, 40), new SKPaint { Color = SKColors.Red });
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Fact]
    public void RasterizesAPageImageAndTrimsItToItsVisibleRegion()
    {
        using var container = Build();
        var path = CreatePageImage();

        using var raster = container.Resolve<IImageRasterizer>().Rasterize(path);
        Assert.Equal(new SizeI(200, 120), raster.Resolution);
        Assert.Equal(RasterEncoding.Png, raster.Encoding);

        var trimmed = container.Resolve<IRasterTrimmer>().Trim(raster);

        Assert.NotNull(trimmed);
        Assert.Equal(new ExtentI(30, 20, 50, 40), trimmed.Bounds);
        using var cut = SKBitmap.Decode(trimmed.Png);
        Assert.Equal(50, cut.Width);
        Assert.Equal(40, cut.Height);
        Assert.Equal(SKColors.Red, cut.GetPixel(0, 0));
        Assert.Equal(SKColors.Red, cut.GetPixel(49, 39));
    }

    /// <summary>
    /// Raw rasters, the capture format: rows padded beyond the width are read row by row; a raster
    /// with nothing visible trims to null; a raw format other than BGRA is refused.
    /// </summary>
    [Fact]
    public void TrimsRawCapturesAndRefusesOtherRawFormats()
    {
        var trimmer = Build().Resolve<IRasterTrimmer>();
        const int width = 4, height = 3, stride = 20;

        Raster Raw(RasterPixelFormat format, byte[] pixels) => new()
        {
            Stream = new MemoryStream(pixels),
            Encoding = RasterEncoding.Raw,
            PixelFormat = format,
            Resolution = new SizeI(width, height),
            Stride = stride,
        };

        var pixels = new byte[stride * height];
        // One opaque blue pixel (B, G, R, A) at x 2, y 1.
        new byte[] { 255, 0, 0, 255 }.CopyTo(pixels, stride + 8);
        using (var raster = Raw(RasterPixelFormat.Bgra8888, pixels))
        {
            var trimmed = trimmer.Trim(raster);
            Assert.NotNull(trimmed);
            Assert.Equal(new ExtentI(2, 1, 1, 1), trimmed.Bounds);
            using var cut = SKBitmap.Decode(trimmed.Png);
            Assert.Equal(SKColors.Blue, cut.GetPixel(0, 0));
        }

        using (var empty = Raw(RasterPixelFormat.Bgra8888, new byte[stride * height]))
            Assert.Null(trimmer.Trim(empty));

        using (var rgba = Raw(RasterPixelFormat.Rgba8888, pixels))
            Assert.Throws<NotSupportedException>(() => trimmer.Trim(rgba));
    }

    [Fact]
    public void ImportsAStampFromAnSvgFile()
    {
        var path = Path.Combine(_folder, "approved.svg");
        File.WriteAllText(path, """
            <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 400 200">
              <title>Approved</title>
              <rect x="0" y="0" width="300" height="200" fill="black"/>
              <circle cx="300" cy="100" r="100" fill="black"/>
              <text x="10" y="20">label</text>
            </svg>
            """);
        var importer = Build().Resolve<IStampImporter>();

        var result = importer.Import(File.ReadAllText(path));

        Assert.True(result.Succeeded, result.Error);
        Assert.Equal("Approved", result.SuggestedName);
        Assert.Equal(2, result.ShapesKept);
        // 400 by 200 units of artwork, scaled into the 1000-unit box with its aspect kept.
        Assert.Equal(1000f, result.Path!.Bounds.Width, 1f);
        Assert.Equal(500f, result.Path.Bounds.Height, 1f);
        Assert.Equal("text", Assert.Single(result.Dropped).Element);
    }

    /// <summary>A group at opacity 0 hides its shapes, whatever their own opacity, so they are left out of the stamp.</summary>
    [Fact]
    public void LeavesTheShapesOfATransparentGroupOutOfAStamp()
    {
        var importer = Build().Resolve<IStampImporter>();

        var result = importer.Import("""
            <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 400 200">
              <rect x="0" y="0" width="200" height="200" fill="black"/>
              <g opacity="0"><rect x="200" y="0" width="200" height="100" fill="black"/></g>
            </svg>
            """);

        Assert.True(result.Succeeded, result.Error);
        Assert.Equal(1, result.ShapesKept);
        // Only the square is left, scaled into the stamp's box.
        Assert.Equal(result.Path!.Bounds.Width, result.Path.Bounds.Height, 1f);
    }

    /// <summary>A file that is no SVG, or SVG with nothing to fill, fails with a reason and no path.</summary>
    [Fact]
    public void RefusesFilesThatHoldNoStamp()
    {
        var importer = Build().Resolve<IStampImporter>();

        var notSvg = importer.Import("<html><body/></html>");
        var broken = importer.Import("<svg><rect></svg>");
        var invisible = importer.Import("""<svg xmlns="http://www.w3.org/2000/svg"><rect width="10" height="10" fill="none"/></svg>""");

        Assert.All(new[] { notSvg, broken, invisible }, r =>
        {
            Assert.False(r.Succeeded);
            Assert.False(string.IsNullOrEmpty(r.Error));
        });
        Assert.Contains("not an SVG document", notSvg.Error);
        Assert.Contains("not valid SVG", broken.Error);
    }

    /// <summary>
    /// Each image becomes a page of its own, 11 inches high and as wide as the image's aspect
    /// asks, unless a page size is given.
    /// </summary>
    [Fact]
    public void BuildsAPdfOfAPagePerImage()
    {
        var builder = Build(b => b.RegisterInstance(Context())).Resolve<IPdfBuilder>();
        var images = new[] { CreateImage("wide.png", 200, 100, SKColors.Red), CreateImage("tall.png", 100, 200, SKColors.Blue) };
        var pdf = Path.Combine(_folder, "images.pdf");

        builder.Generate(images, pdf, null, new ExecutionStatus());

        var (count, first, last) = Pages(pdf);
        Assert.Equal(2, count);
        Assert.Equal(1584, first.Width, 1);
        Assert.Equal(792, first.Height, 1);
        Assert.Equal(396, last.Width, 1);

        builder.Generate(images, pdf, new Size(612, 792), new ExecutionStatus());
        Assert.Equal(612, Pages(pdf).First.Width, 1);
    }

    /// <summary>
    /// A print job on the 2 x 2 template: five records fill one sheet and start a second, each
    /// cell labelled with its record's id; the case must be open.
    /// </summary>
    [Fact]
    public async Task PrintsAJobToPdf()
    {
        var settings = new PrintSettings();
        settings.SetDefaults();
        settings.Template = PrintTemplate.Defaults[3];
        var records = Enumerable.Range(1, 5)
            .Select(i => Fake.Of<IMediaRecord>(("Barcode", _ => $"DOC-00{i}"), ("Name", _ => $"Exhibit {i}")))
            .ToArray();
        var session = Fake.Of<IPrintSession>(("Settings", _ => settings));
        var job = Fake.Of<IPrintJob>();
        var pages = new[]
        {
            new PrintJobPage(records[..4], 1, 0, job),
            new PrintJobPage(records[4..], 2, 4, job),
        }.AsReadOnlyArray();
        var printContext = Fake.Of<IPrintContext>(("GetPageInfo", _ => pages));
        var image = File.ReadAllBytes(CreateImage("page.png", 80, 100, SKColors.Green));
        var rasterizer = Fake.Of<IMediaContentRasterizer>(("RenderRecord", _ => Task.FromResult<Raster?>(
            new Raster { Stream = new MemoryStream(image), Encoding = RasterEncoding.Png, Resolution = new SizeI(80, 100) })));
        var openCase = Fake.Of<ICaseContext>(("CaseName", _ => "Smith v. Jones"));
        var pdf = Path.Combine(_folder, "job.pdf");
        using var container = Build(b =>
        {
            b.RegisterInstance(Context(openCase));
            b.RegisterInstance(printContext);
            b.RegisterInstance(rasterizer);
        });

        await container.Resolve<IPdfPrinter>().Print(session, 0, pdf, new ExecutionStatus());

        var (count, first, _) = Pages(pdf);
        Assert.Equal(2, count);
        // 8.5 by 11 inches.
        Assert.Equal(612, first.Width, 1);
        Assert.Equal(792, first.Height, 1);
        var one = PageText(pdf, 1);
        Assert.All(new[] { "DOC-001", "DOC-002", "DOC-003", "DOC-004" }, id => Assert.Contains(id, one));
        Assert.DoesNotContain("DOC-005", one);
        Assert.Contains("DOC-005", PageText(pdf, 2));

        var closed = Build(b =>
        {
            b.RegisterInstance(Context());
            b.RegisterInstance(printContext);
            b.RegisterInstance(rasterizer);
        });
        await Assert.ThrowsAsync<OperationCanceledException>(() =>
            closed.Resolve<IPdfPrinter>().Print(session, 0, Path.Combine(_folder, "closed.pdf"), new ExecutionStatus()));
        Assert.False(File.Exists(Path.Combine(_folder, "closed.pdf")));
    }

    /// <summary>
    /// With auto-rotate on, an image is turned a quarter only where that fits it to its cell
    /// better: on the landscape 1 x 1 template, wide images stay upright and a tall one is turned.
    /// </summary>
    [Fact]
    public async Task AutoRotateTurnsOnlyImagesThatFitTheirCellBetterTurned()
    {
        var settings = new PrintSettings();
        settings.SetDefaults();
        settings.Template = new PrintTemplate(PageOrientation.Landscape, 1, 1);
        settings.AutoRotate = true;
        var session = Fake.Of<IPrintSession>(("Settings", _ => settings));
        var record = Fake.Of<IMediaRecord>(("Barcode", _ => "DOC-001"), ("Name", _ => "Exhibit 1"));
        var pages = new[] { new PrintJobPage([record], 1, 0, Fake.Of<IPrintJob>()) }.AsReadOnlyArray();
        var openCase = Fake.Of<ICaseContext>(("CaseName", _ => "Smith v. Jones"));

        async Task<double> Rotation(int width, int height)
        {
            var image = File.ReadAllBytes(CreateImage($"{width}x{height}.png", width, height, SKColors.Green));
            var rasterizer = Fake.Of<IMediaContentRasterizer>(("RenderRecord", _ => Task.FromResult<Raster?>(
                new Raster { Stream = new MemoryStream(image), Encoding = RasterEncoding.Png, Resolution = new SizeI(width, height) })));
            using var container = Build(b =>
            {
                b.RegisterInstance(Context(openCase));
                b.RegisterInstance(Fake.Of<IPrintContext>(("GetPageInfo", _ => pages)));
                b.RegisterInstance(rasterizer);
            });
            var pdf = Path.Combine(_folder, $"{width}x{height}.pdf");
            await container.Resolve<IPdfPrinter>().Print(session, 0, pdf, new ExecutionStatus());
            using var document = PdfDocument.Open(pdf);
            return Assert.Single(document.GetPage(1).GetImages()).Bounds.Rotation;
        }

        // 4:3 matches the cell's shape; 3:1 is wider still, and turned it would fit far smaller.
        Assert.Equal(0, await Rotation(400, 300), 1);
        Assert.Equal(0, await Rotation(300, 100), 1);
        Assert.NotEqual(0, await Rotation(100, 300), 1);
    }

    /// <summary>
    /// The objection report for one designation of two transcript lines (12:3 and 12:4 of SMITH
    /// JOHN's deposition) with a defendant's objection, in a designations and an objections column.
    /// </summary>
    internal static ObjectionReport DesignationListReport()
    {
        var data = Fake.Of<IDataContext>();
        var deposition = new Deposition(data) { Id = "SMITH JOHN" };
        var plaintiff = new Highlighter(data) { Description = "Plaintiff", Color = new Color(255, 200, 0, 0) };
        var designations = new DesignationsColumn { Header = "Designations" };
        var objections = new ObjectionsColumn { Header = "Objections", ObjectingToColumnIndex = 0 };
        var report = new ObjectionReport(null!)
        {
            CoverPage = new ReportCoverPageOptions { Title = "Smith Objections" },
            DesignationArrangement = DesignationArrangement.Stacked,
            Script = Fake.Of<IScriptRecord>(("Id", _ => "S-1"), ("Name", _ => "Smith")),
        };
        report.Columns.Add(designations);
        report.Columns.Add(objections);
        report.Highlighters.Add(new ReportHighlighterSummary(plaintiff, TimeSpan.FromSeconds(30), 0));
        var designation = new ObjectionReportDesignation { Column = designations, Deposition = deposition, Highlighter = plaintiff };
        designation.Lines.Add(new TranscriptLine { Page = 12, Line = 3, Prefix = "Q", Text = "Where were you?" });
        designation.Lines.Add(new TranscriptLine { Page = 12, Line = 4, Prefix = "A", Text = "At home." });
        var block = new ObjectionReportDesignations { Column = designations, Deposition = deposition, PageLineRange = new PageLineRange(12, 3, 12, 4) };
        block.Designations.Add(designation);
        block.Objections.Add(new ObjectionReportObjection
        {
            Column = objections,
            ObjectedTo = designation,
            Objection = new Remark { Range = new PageLineRange(12, 3, 12, 4), Text = "Hearsay", Side = Party.Defendant },
        });
        report.Elements.Add(block);
        return report;
    }

    /// <summary>
    /// The objection report for one designation of two transcript lines and a defendant's
    /// objection: a cover with the title and the highlighter's name, then the table with the
    /// column headers, a heading row, the lines in order and the objection beside them. A report
    /// already on disk is not overwritten.
    /// </summary>
    [Fact]
    public async Task WritesThePdfObjectionReportForADesignationList()
    {
        var report = DesignationListReport();
        var engine = Build(b =>
        {
            b.RegisterInstance(Context());
            b.RegisterInstance(Fake.Of<ITranscriptToolkit>());
        }).Resolve<IPdfReportingEngine>();
        var requested = Path.Combine(_folder, "report.pdf");

        var path = await engine.Generate(new Report[] { report }.AsReadOnlyArray(), requested, new ExecutionStatus());

        Assert.Equal(requested, path);
        Assert.Equal(2, Pages(path).Pages);
        var cover = PageText(path, 1);
        Assert.Contains("Smith Objections", cover);
        Assert.Contains("Plaintiff", cover);
        // The extracted text keeps the order it was drawn in but not its spaces.
        var table = string.Concat(PageText(path, 2).Where(c => !char.IsWhiteSpace(c)));
        var rows = new[] { "Designations", "Objections", "12:3-12:4", "SMITHJOHN", "12:3", "Q.Wherewereyou?", "12:4", "A.Athome.", "DefObj", "Hearsay" };
        var at = 0;
        foreach (var row in rows)
        {
            var found = table.IndexOf(row, at, StringComparison.Ordinal);
            Assert.True(found >= 0, $"'{row}' after position {at} in: {table}");
            at = found;
        }

        var second = await engine.Generate(new Report[] { report }.AsReadOnlyArray(), requested, new ExecutionStatus());
        Assert.NotEqual(requested, second);
        Assert.True(File.Exists(second));
    }
}
