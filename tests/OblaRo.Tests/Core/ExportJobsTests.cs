/*
 * Runs the export commands and the case's export jobs against a real CoreApp with a freshly opened
 * case, then checks the files that land in the case's exports folder. Documents of two PNG pages
 * are made by AddDocument. The image and media-file commands go through subclasses that expose
 * their protected gate and execute steps. Dialogs are answered by setting app.Navigation.Answer
 * before Run is called. Transcript and designation exports go through the CaseJobsTests helpers,
 * and the Sanction export's tables are caught by an in-memory IMdbWriter that only keeps what it
 * is handed.
 */
using Autofac;
using DocumentFormat.OpenXml.Packaging;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Tests.Media;
using OblaRo.Threading;
using OblaRo.ViewModels.IO;
using SkiaSharp;

namespace OblaRo.Tests.Core;

/// <summary>
/// Image, PowerPoint and media-file export of a document and its pages, as the export commands run them behind their
/// licence gate once their dialogs are answered; Replace for a designations text file; a transcript as text and as Sanction,
/// and designation lists as one text map.
/// </summary>
public class ExportJobsTests
{
    /// <summary>
    /// The shell's renderer as far as these jobs use it: the image writer draws through the presentation host of the
    /// Windows program, so here each record's "image" is a small PNG and its slide one layer of it.
    /// </summary>
    sealed class ShellImageWriter : IImageWriter
    {
        /// <summary>
        /// Encoded once for the whole class from a blank 16 by 9 bitmap, so every image file and
        /// slide layer carries the same bytes; the tests here only count files and Office parts and
        /// never compare pictures.
        /// </summary>
        static readonly byte[] Png = new SKBitmap(16, 9).Encode(SKEncodedImageFormat.Png, 100).ToArray();
        /// <summary>
        /// Both Write overloads ignore the record and the settings, so the path the command picks
        /// is the only thing that differs between written files.
        /// </summary>
        public Task Write(IMediaRecord record, string path, IExecutionStatus status) => File.WriteAllBytesAsync(path, Png);
        public Task Write(IMediaRecord record, string path, ImageWriterSettings settings, IExecutionStatus status) => File.WriteAllBytesAsync(path, Png);
        /// <summary>
        /// Each slide is named by the record's barcode and holds a single Page-role layer of the
        /// shared PNG, which is why the deck test expects one image part and one picture on every
        /// slide.
        /// </summary>
        public Task<ImageSlide> RenderLayers(IMediaRecord record, ImageWriterSettings settings, IExecutionStatus status) =>
            Task.FromResult(new ImageSlide(record.Barcode.ToString(), new Spatial.SizeI(1600, 900), [new ImageSlideLayer("Page", OblaRo.Presentation.Composition.ImageLayerRole.Page, Png, new Spatial.ExtentI(400, 0, 800, 900))]));
        /// <summary>
        /// Nothing is held open, so disposal has nothing to release.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Exposes the protected CanExecuteOverride and ExecuteOverride so a test can call them with
    /// its own case context; each Run creates a new ExecutionStatus, so nothing reported in one run
    /// carries into the next.
    /// </summary>
    internal sealed class ExportImages(Func<ICaseContext, IImageExportViewModel> models, Func<ExportSettings, ICaseContext, IExportContext> contexts, IMediaProvider media, ICommandContext context)
        : ImageExportCommand(models, contexts, media, context)
    {
        public bool CanRun(IRecordCommandParameter p, ICaseContext c) => CanExecuteOverride(p, c);
        public Task<CommandResult> Run(IRecordCommandParameter p, ICaseContext c) => ExecuteOverride(p, c, new ExecutionStatus());
    }

    /// <summary>
    /// The media-file counterpart of ExportImages, with the same fresh status on every run.
    /// </summary>
    sealed class ExportMedia(Func<ICaseContext, IMediaFileExportViewModel> models, Func<ExportSettings, ICaseContext, IExportContext> contexts, IMediaProvider media, ICommandContext context)
        : MediaExportCommand(models, contexts, media, context)
    {
        public bool CanRun(IRecordCommandParameter p, ICaseContext c) => CanExecuteOverride(p, c);
        public Task<CommandResult> Run(IRecordCommandParameter p, ICaseContext c) => ExecuteOverride(p, c, new ExecutionStatus());
    }

    /// <summary>The job tests' shell with the shell's media provider and renderer, the Office part as the program registers it, and the settings' defaults.</summary>
    static async Task<CoreApp> App()
    {
        // The callback adds these registrations to the container CoreApp builds before anything is
        // resolved.
        var app = new CoreApp(builder =>
        {
            // Scans the assemblies that hold FFprobe and the OpenXml deck writer, so the media and
            // Office components come in as the program registers them.
            builder.Register(new[] { typeof(FFprobe).Assembly, typeof(OpenXmlPowerPointImageDeckWriter).Assembly }.AsReadOnlyArray());
            // A single shared instance answers for all four provider interfaces, so whichever
            // interface a command asks for, it reaches the same provider.
            builder.RegisterType<FFmpegTests.ShellMediaProvider>().As<IMediaProvider>().As<IDrawingProvider>().As<IDocumentProvider>().As<IAudiovisualProvider>().SingleInstance();
            // Each interface this shell cannot supply gets a factory that throws
            // NotSupportedException naming it, so a job that reaches one fails at once;
            // PreserveExistingDefaults keeps any earlier registration as the default, and each
            // lambda captures its own loop variable.
            foreach (var absent in new[] { typeof(IImageablePdfPage), typeof(IImageablePdfDocument), typeof(IWordDocument), typeof(OblaRo.Presentation.Composition.IBackgroundPresentationHost) })
                builder.Register<object>(_ => throw new NotSupportedException(absent.Name)).As(absent).PreserveExistingDefaults();
            // Registered after the scan, so in Autofac it becomes the default IImageWriter.
            builder.RegisterType<ShellImageWriter>().As<IImageWriter>();
        });
        // The defaults are loaded before any test reads or changes the Export settings on this
        // shared settings instance.
        await app.Get<IAppSettings>().LoadDefaults();
        return app;
    }

    /// <summary>
    /// The records go into the parameter in the order they are given.
    /// </summary>
    static RecordCommandParameter Selection(params IRecord[] records) => new() { Records = records.AsReadOnlyArray() };

    [Fact]
    public async Task APageAndADocumentExportAsImages()
    {
        using var app = await App();
        using var held = await app.OpenNewCase("Smith v Jones");
        var (document, pages) = await AddDocument(app, held);
        // Only the image export dialog is accepted; any other dialog gets null.
        app.Navigation.Answer = dialog => dialog is IImageExportViewModel ? DialogResult.Yes : null;
        var command = new ExportImages(app.Get<Func<ICaseContext, IImageExportViewModel>>(), app.Get<Func<ExportSettings, ICaseContext, IExportContext>>(), app.Get<IMediaProvider>(), app.Get<ICommandContext>());

        // The gate check is made on a single page before the page is exported.
        Assert.True(command.CanRun(Selection(pages[1]), held));
        Assert.True((await command.Run(Selection(pages[1]), held)).IsCompleted);
        // The page export must leave exactly one PNG, and deleting it means the count below covers
        // only what the document export writes.
        File.Delete(Assert.Single(Directory.GetFiles(held.CasePaths.ExportsFolder, "*.png")));
        Assert.True((await command.Run(Selection(document), held)).IsCompleted);

        // The document has two pages, so its export yields two PNG files.
        Assert.Equal(2, Directory.GetFiles(held.CasePaths.ExportsFolder, "*.png").Length);
    }

    [Fact]
    public async Task ADocumentsPagesExportAsAPowerPointDeckOfOnePictureASlide()
    {
        using var app = await App();
        using var held = await app.OpenNewCase("Smith v Jones");
        var (document, _) = await AddDocument(app, held);
        // The user picks PowerPoint as the file type.
        app.Navigation.Answer = dialog => dialog is IImageExportViewModel ? (app.Get<IAppSettings>().Export.ImageExportFileType = FileType.Pptx, DialogResult.Yes).Item2 : null;
        var command = new ExportImages(app.Get<Func<ICaseContext, IImageExportViewModel>>(), app.Get<Func<ExportSettings, ICaseContext, IExportContext>>(), app.Get<IMediaProvider>(), app.Get<ICommandContext>());

        // Only the document is selected, and the settings change made inside the dialog answer
        // routes the job to the deck writer.
        Assert.True((await command.Run(Selection(document), held)).IsCompleted);

        // Opened read-only, since the deck is only inspected.
        using var deck = PresentationDocument.Open(Assert.Single(Directory.GetFiles(held.CasePaths.ExportsFolder, "*.pptx")), false);
        var slides = deck.PresentationPart!.SlideParts.ToArray();
        // Two slides, one for each page of the document.
        Assert.Equal(2, slides.Length);
        Assert.All(slides, slide => Assert.Single(slide.ImageParts));
        Assert.All(slides, slide => Assert.Single(slide.Slide.Descendants<DocumentFormat.OpenXml.Presentation.Picture>()));
        Assert.Equal(6858000, deck.PresentationPart.Presentation.SlideSize!.Cy!.Value);
    }

    [Fact]
    public async Task APageAndADocumentExportAsMediaFiles()
    {
        using var app = await App();
        using var held = await app.OpenNewCase("Smith v Jones");
        var (document, pages) = await AddDocument(app, held);
        // The user keeps documents ticked.
        app.Navigation.Answer = dialog => dialog is MediaFileExportViewModel vm ? (vm.IncludeDocumentsInMediaExport = true, DialogResult.Yes).Item2 : null;
        var command = new ExportMedia(app.Get<Func<ICaseContext, IMediaFileExportViewModel>>(), app.Get<Func<ExportSettings, ICaseContext, IExportContext>>(), app.Get<IMediaProvider>(), app.Get<ICommandContext>());

        // The page is selected together with the document it belongs to.
        Assert.True(command.CanRun(Selection(pages[0], document), held));
        Assert.True((await command.Run(Selection(pages[0], document), held)).IsCompleted);

        // Order() makes the check independent of directory listing order; page1.png appears only
        // once even though it is selected directly and again through its document.
        Assert.Equal(["page1.png", "page2.png"], Directory.GetFiles(held.CasePaths.ExportsFolder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task ReplaceWritesTheDesignationsTextFileAnew()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held);
        var script = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        // The first export runs with the default settings on a fresh exports folder.
        var first = File.ReadAllText(Assert.Single(await CaseJobsTests.Export(app, held, ExportFormat.DesignationScriptsAsText, script)));
        // The user has chosen to replace files without being asked.
        app.Get<IAppSettings>().Export.ConfirmBeforeOverwrite = false;

        // With confirmation off, the second export goes to the same single file without any
        // dialog; equal text shows the file was written anew and not appended to.
        var again = File.ReadAllText(Assert.Single(await CaseJobsTests.Export(app, held, ExportFormat.DesignationScriptsAsText, script)));

        Assert.Equal(first, again);
    }

    /// <summary>The shell's Jet writer (020, Windows only) as far as the Sanction export uses it: it keeps the tables it is handed.</summary>
    sealed class ShellMdbWriter : IMdbWriter
    {
        /// <summary>
        /// Public so the test can read every table passed over all Write calls.
        /// </summary>
        public readonly List<MdbTableData> Tables = [];
        /// <summary>
        /// The template and output paths are ignored, so no file is ever written.
        /// </summary>
        public Task Write(string templateMdbPath, string outputMdbPath, IReadOnlyList<MdbTableData> tables, CancellationToken token = default)
        {
            Tables.AddRange(tables);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task ATranscriptFromPageSevenExportsAsTextFromThatPagesHeaderAndAsSanctionWithTheDeponentsFirstAndLastName()
    {
        var mdb = new ShellMdbWriter();
        // The one instance is registered, so the test reads back the same tables the Sanction
        // export hands over.
        using var app = new CoreApp(shell => shell.RegisterInstance(mdb).As<IMdbWriter>());
        await app.Get<IAppSettings>().LoadDefaults();
        using var held = await app.OpenNewCase("Smith v Jones");
        var (depo, _) = await CaseJobsTests.ImportTranscript(app, held, synced: true);

        // The media tree menu's Export Transcript as Text, then as Sanction.
        var text = File.ReadAllLines(Assert.Single(await CaseJobsTests.Export(app, held, ExportFormat.TranscriptsAsText, depo)));
        await CaseJobsTests.Export(app, held, ExportFormat.TranscriptsAsSanction, depo);

        // The text export opens with the page header: 72 spaces followed by the page number 7,
        // since the transcript starts at page seven.
        Assert.Equal(new string(' ', 72) + "7", text[0]);
        var info = mdb.Tables.Single(t => t.TableName == "Info");
        // Pairs each column name with the value at the same index in the single Info row, so
        // fields can be looked up by name.
        var row = info.ColumnNames.Zip(info.Rows.Single()).ToDictionary(c => c.First, c => c.Second);
        // The deponent's first and last names are written to separate columns.
        Assert.Equal(("John", "Doe"), (row["FirstName"], row["LastName"]));
    }

    [Fact]
    public async Task TwoDesignationListsExportAsOneTextMapUnderOneHeader()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held);
        var first = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        var second = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 10), new PageLine(7, 12));
        // The user exports both lists into one file.
        app.Get<IAppSettings>().Export.OutputSingleFile = true;

        // With a single output file, both lists must produce exactly one file.
        var map = File.ReadAllLines(Assert.Single(await CaseJobsTests.Export(app, held, ExportFormat.DesignationScriptsAsTextMap, first, second)));

        // The header appears only once, on the first line, although two lists are exported.
        Assert.Equal("Deponent,Page,Line,Page,Line,Notes,Linked Issues", map[0]);
        // Fields 1 to 4 of each data row are the start page, start line, end page and end line,
        // skipping the deponent in field 0; the rows follow the order the lists were passed, for
        // example 7,3,7,5 for the first.
        Assert.Equal(["7,3,7,5", "7,10,7,12"], map[1..].Select(l => string.Join(",", l.Split(',')[1..5])));
    }

    /// <summary>A document of two page images: the document record as the registrar makes one, its pages added as the media bar adds pages.</summary>
    internal static async Task<(Document Document, IReadOnlyArray<Page> Pages)> AddDocument(CoreApp app, ICaseContext held)
    {
        // Two paths in the app folder, page1.png and page2.png, which are also the names the media
        // export test expects.
        var paths = Enumerable.Range(1, 2).Select(i => Path.Combine(app.Folder, $"page{i}.png")).ToArray();
        foreach (var path in paths)
        {
            // Each page is a blank 64 by 48 bitmap saved as PNG.
            using var bitmap = new SKBitmap(64, 48);
            File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        var document = held.Repository.CreateRecord<Document>();
        // The Id and the relative path are both set to the same name.
        document.Id = document.RelativePath = "Contract";
        // The document is saved and committed in its own read-write scope, which is disposed
        // before the registrar adds the pages to it.
        using (var repo = await held.Repository.OpenReadWrite())
        {
            await repo.Save(document);
            await repo.CommitChanges();
        }
        // The pages the registrar returns are what the export tests pick by index.
        return (document, await held.MediaRegistrar.AddChildren(paths, document));
    }
}
