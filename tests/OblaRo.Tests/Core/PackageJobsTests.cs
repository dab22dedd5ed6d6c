/*
 * Exports a notebook from one case as a package and imports it into a fresh case, then checks
 * which media and notebook items the new case stores. ExportNotebook builds the source case (added
 * media, clips from a text file, all three include settings on) and returns the source app
 * together with the package path. The caller keeps that app alive until the import is finished.
 * Import repeats the import command's steps, answers Yes to the package dialog and returns the
 * errors collected. Stored lists the sorted media barcodes, checks that every media file exists,
 * and lists the items in the notebook. The xUnit collection attribute keeps these tests from
 * running alongside the rest of the RecordLoading collection.
 */
using System.IO.Compression;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.IO;

namespace OblaRo.Tests.Core;

/// <summary>Notebook packages (.ocp) exported from one case and imported into a new one, as the Export and Import commands do behind their licence gate.</summary>
[Collection(nameof(RecordLoading))]
public class PackageJobsTests
{
    [Fact]
    public async Task ANotebookWithAVideoAndItsClipsAPdfAndAnImageMovesToANewCaseAsAPackage()
    {
        // The source app is disposed only together with the target app, at the end of the using
        // block, after the import has read the package.
        var (source, package) = await ExportNotebook();
        using (source)
        using (var app = await RecordLoadingTests.MediaApp())
        using (var held = await app.OpenNewCase("Smith v Roe"))
        {
            // A complete package imports with no errors.
            Assert.Empty(await Import(app, held, ImportFormat.AnyAsPackage, package));

            var (media, notebook) = await Stored(held);
            // Media from both levels come back sorted, so each base ID comes before its dotted
            // child records; every one of the four media returns with its children.
            Assert.Equal(["Call", "Call.1", "Contract", "Contract.1", "Contract.2", "Photo", "Photo.1", "Scene", "Scene.1"], media);
            // The notebook holds only the four top-level items, compared by their attachment
            // barcodes.
            Assert.Equal(["Call", "Contract", "Photo", "Scene"], notebook);
        }
    }

    [Fact]
    public async Task APackageThatLostItsPdfImportsTheRestAndStoresNoRecordOfThePdf()
    {
        var (source, package) = await ExportNotebook();
        // Update mode allows the PDF's entry to be removed in place, before the package is
        // imported.
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Update))
            zip.GetEntry("_documents/Contract.pdf")!.Delete();
        using (source)
        using (var app = await RecordLoadingTests.MediaApp())
        using (var held = await app.OpenNewCase("Smith v Roe"))
        {
            // Exactly one error is reported, and its message names the missing item in quotes.
            Assert.Contains("'Contract'", Assert.Single(await Import(app, held, ImportFormat.AnyAsPackage, package)).Message);

            var (media, notebook) = await Stored(held);
            // Every Contract record is gone, the top-level one and its children alike; the other
            // media import unchanged.
            Assert.Equal(["Call", "Call.1", "Photo", "Photo.1", "Scene", "Scene.1"], media);
            Assert.Equal(["Call", "Photo", "Scene"], notebook);
        }
    }

    [Fact]
    public async Task ANotebookHoldingADesignationListBringsItsDepositionAndDesignationToANewCase()
    {
        // Sets up a source case holding a transcript, a designation list over 7:3 to 7:5, and a
        // root notebook "Trial" that contains both. Designation lists are switched on for export
        // so the list travels inside the package.
        using var source = new CoreApp();
        using var from = await source.OpenNewCase("Smith v Jones");
        var (depo, lines) = await CaseJobsTests.ImportTranscript(source, from);
        var script = await CaseJobsTests.Designate(source, from, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        var trial = from.Repository.CreateRecord<Notebook>();
        trial.Name = "Trial";
        await from.Repository.Write(w => w.InsertRootNotebooks(-1, trial.AsReadOnlyArrayOf()));
        await from.Repository.Write(w => w.InsertNotebooks(new ICaseRecord[] { depo, script }.AsReadOnlyArray(), trial));
        source.Get<IAppSettings>().Export.IncludeDesignationListsInNotebooks = true;
        var package = Assert.Single(await CaseJobsTests.Export(source, from, ExportFormat.NotebooksAsPackage, trial));

        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Roe");
        Assert.Empty(await Import(app, held, ImportFormat.AnyAsPackage, package));

        // Associated records are loaded inside the read, so Limit can be used after the read has
        // ended.
        var designation = Assert.Single(await held.Repository.Read(async r =>
        {
            var designations = await r.Select<Designation>();
            await r.LoadAssociatedRecords(designations);
            return designations;
        }));
        // The designated range arrives intact, from 7:3 to 7:5.
        Assert.Equal(new PageLineRange(new PageLine(7, 3), new PageLine(7, 5)), designation.Limit!.PageLineRange);
        var notebook = await held.Repository.Read(async r => { var n = await r.FindNotebooks(null!); await r.LoadChildren(n); return n.Single(); });
        // The children keep the order in which they were inserted: the deposition (DoeJohn) first,
        // then the list (DL1).
        Assert.Equal(["DoeJohn", "DL1"], notebook.Children.ReadOnly.OfType<Notebook>().Select(n => n.Attachment?.Barcode));
    }

    /// <summary>
    /// A case whose Add Media brought a 2-page PDF, an image, a video and an audio file into a notebook, the video's segment
    /// holding two clips from a clips text file; the notebook exported as a package with its documents, audiovisuals and annotations.
    /// </summary>
    private static async Task<(CoreApp App, string Package)> ExportNotebook()
    {
        // The app is not disposed here; it goes back to the caller, because the package path came
        // from its export. Only the case is closed on return.
        var app = await RecordLoadingTests.MediaApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, RecordLoadingTests.MakeMedia(app))).IsCompleted);
        var clips = Path.Combine(app.Folder, "clips.txt");
        // The clips file gives segment Scene.1 two one-second clips, from 0 to 1 s and from 1 to 2
        // s.
        File.WriteAllLines(clips, ["[SEGMENT=Scene.1]", "0:00:00 - 0:00:01", "0:00:01 - 0:00:02"]);
        Assert.Empty(await Import(app, held, ImportFormat.ClipsAsText, clips));
        var settings = app.Get<IAppSettings>().Export;
        (settings.IncludeDocumentsInNotebooks, settings.IncludeAudiovisualsInNotebooks, settings.IncludeAnnotationsInNotebooks) = (true, true, true);
        // Add Media leaves a single notebook, and that notebook is what gets exported.
        var notebook = Assert.Single(await held.Repository.Read(r => r.FindNotebooks(null!)));
        return (app, Assert.Single(await CaseJobsTests.Export(app, held, ExportFormat.NotebooksAsPackage, notebook)));
    }

    /// <summary>The steps ImportCommand takes behind its licence gate, the user accepting the package dialog as it comes; gives the errors.</summary>
    internal static async Task<IReadOnlyArray<Exception>> Import(CoreApp app, ICaseContext held, ImportFormat format, string path)
    {
        // Yes accepts the package dialog; null is returned for any other dialog.
        app.Navigation.Answer = dialog => dialog is IImportPackageViewModel ? DialogResult.Yes : null;
        // The import uses a clone of the app's import settings, not the shared settings object.
        var import = app.Get<Func<ImportSettings, ICaseContext, IImportContext>>()(app.Get<IAppSettings>().Import.Clone(true), held);
        var status = new ExecutionStatus();
        await import.Import(import.CreateImports(format, path.AsReadOnlyArrayOf(), null), status);
        // The errors are collected in the status and not thrown, so an empty array means a clean
        // import.
        return status.Exceptions.ReadOnly;
    }

    /// <summary>The media IDs the case stores, each record's file found, and those its notebook holds.</summary>
    private static Task<(string[] Media, string[] Notebook)> Stored(ICaseContext held) => held.Repository.Read(async r =>
    {
        // Level-one and level-two media are merged into one list as IMediaRecord.
        var media = (await r.Select<IL1Media>()).Concat<IMediaRecord>(await r.Select<IL2Media>()).ToList();
        // The barcode is the failure message, so a missing file names its record.
        Assert.All(media.OfType<IMediaRecordWithFile>(), m => Assert.True(m.TryFindExistingMediaPath(out _), m.Barcode));
        var notebooks = await r.FindNotebooks(null!);
        await r.LoadChildren(notebooks);
        // An item without an attachment shows as "", so it still counts and sorts first.
        var items = notebooks.SelectMany(n => n.Children.ReadOnly.OfType<Notebook>()).Select(n => n.Attachment?.Barcode ?? "");
        return (media.Select(m => m.Barcode).Order().ToArray(), items.Order().ToArray());
    });
}
