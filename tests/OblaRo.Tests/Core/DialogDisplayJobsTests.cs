using System.Reflection;
using Autofac;
using OblaRo.Data;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.IO;
using IImportPackageViewModel = OblaRo.ViewModels.IO.IImportPackageViewModel;
using OblaRo.ViewModels.MediaRegistration;
using SkiaSharp;

namespace OblaRo.Tests.Core;

/// <summary>
/// What the dialogs show and take, read and set through the members their views bind: the media ID conflict's message
/// box when a package is imported, the Import Package dialog's check boxes, and Edit Highlighters' rows.
/// </summary>
[Collection(nameof(RecordLoading))]
public class DialogDisplayJobsTests
{
    [Fact]
    public async Task APackagesMediaIdConflictOffersItsThreeChoicesAndApplyToAllAnswersTheNextDocument()
    {
        var (source, package) = await Package();
        using (source)
        {
            var (app, navigation) = await Target();
            using var _ = app;
            using var held = await app.OpenNewCase("Smith v Roe");
            // The case already holds other one-page documents under the package's IDs.
            navigation.Answer = dialog => dialog is IMediaRegistrationViewModel ? DialogResult.Yes : null;
            Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, Pdfs(app, "mine", 1))).IsCompleted);
            var boxes = new List<MessageBoxViewModel>();
            // The user reads the box, checks Apply to All and clicks its No button (Replace Existing).
            navigation.Answer = dialog => dialog switch
            {
                IImportPackageViewModel => DialogResult.Yes,
                MessageBoxViewModel box => RecordEditJobsTests.Accept(box, () => { boxes.Add(box); box.ApplyToAll = true; }, DialogResult.No),
                _ => null,
            };

            Assert.Empty(await PackageJobsTests.Import(app, held, ImportFormat.AnyAsPackage, package));

            var box = Assert.Single(boxes);
            Assert.Equal("Media ID Conflict", box.Title);
            Assert.Contains("'Contract'", box.Message);
            Assert.Equal(("Increment ID, Add New", "Replace Existing", "Use Existing"), (box.YesOkCaption, box.NoCaption, box.CancelCaption));
            Assert.True(box.IsYesOptionVisible && box.IsNoOptionVisible && box.IsCancelOptionVisible && box.IsApplyToAllVisible);
            Assert.Equal("Apply to All", box.ApplyToAllCaption);
            // Both documents replaced: the package's two pages each under their IDs, the case's own set aside for the
            // delete the user is then asked to confirm, and no copy under a new ID.
            var documents = await held.Repository.Read(r => r.Select<Document>());
            Assert.Equal([("Contract", 2), ("Contract_replaced", 1), ("Lease", 2), ("Lease_replaced", 1)], documents.Select(d => (d.Id!, d.ChildCount)).Order());
        }
    }

    [Fact]
    public async Task APackageImportedWithNotebooksUncheckedBringsItsDocumentsAndNoNotebookAndCancelledBringsNothing()
    {
        var (source, package) = await Package();
        using (source)
        {
            var (app, navigation) = await Target();
            using var _ = app;
            using var held = await app.OpenNewCase("Smith v Roe");
            // A harmless mistake: the user opens the package and clicks Cancel.
            navigation.Answer = dialog => dialog is IImportPackageViewModel import ? RecordEditJobsTests.Accept(import, () => { }, DialogResult.Cancel) : null;
            Assert.Empty(await PackageJobsTests.Import(app, held, ImportFormat.AnyAsPackage, package));
            Assert.Empty(await held.Repository.Read(r => r.Select<Document>()));
            bool? offered = null;
            // The user unchecks Notebooks and clicks Yes.
            navigation.Answer = dialog => dialog is IImportPackageViewModel import
                ? RecordEditJobsTests.Accept(import, () => { offered = import.CanIncludeNotebooks && import.IncludeNotebooks; import.IncludeNotebooks = false; })
                : null;

            Assert.Empty(await PackageJobsTests.Import(app, held, ImportFormat.AnyAsPackage, package));

            Assert.True(offered);
            Assert.Equal(["Contract", "Lease"], (await held.Repository.Read(r => r.Select<Document>())).Select(d => d.Id!).Order());
            Assert.Empty(await held.Repository.Read(r => r.FindNotebooks(null!)));
        }
    }

    [Fact]
    public async Task AHighlighterRowShownInARecycledRowViewStaysShownWhenItsOldRowViewLetsGoOfItLate()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var dialog = (EditHighlightersViewModel)app.Get<Func<ICaseContext, IEditHighlightersViewModel>>()(held);
        dialog.ViewAttached(new object());
        dialog.ViewAppearing();
        dialog.ViewAppeared();
        await ViewActionJobsTests.Until(() => dialog.Highlighters.Count > 0);
        var row = (IViewModel)dialog.Highlighters.ReadOnly[0];
        object first = new(), recycled = new();

        // The list shows the row in one row view, then in a recycled one; the first lets go of it afterwards.
        foreach (var view in new[] { first, recycled })
        {
            row.ViewAttached(view);
            row.ViewAppearing();
            row.ViewAppeared();
        }
        row.ViewDetached(first);

        Assert.True(row.IsShown);
        Assert.Same(recycled, row.PlatformView);
    }

    /// <summary>A media folder of <paramref name="name"/> holding Contract.pdf and Lease.pdf of <paramref name="pages"/> pages each.</summary>
    private static string Pdfs(CoreApp app, string name, int pages)
    {
        var media = Directory.CreateDirectory(Path.Combine(app.Folder, name)).FullName;
        foreach (var file in new[] { "Contract.pdf", "Lease.pdf" })
        {
            using var stream = File.Create(Path.Combine(media, file));
            using var pdf = SKDocument.CreatePdf(stream);
            for (var i = 0; i < pages; i++) { pdf.BeginPage(612, 792).DrawRect(72, 72, 100 + i, 50, new SKPaint()); pdf.EndPage(); }
        }
        return media;
    }

    /// <summary>A case's Contract and Lease, two pages each, brought by Add Media into a notebook that is exported as a package with its documents.</summary>
    private static async Task<(CoreApp App, string Package)> Package()
    {
        var app = await RecordLoadingTests.MediaApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, Pdfs(app, "media", 2))).IsCompleted);
        app.Get<IAppSettings>().Export.IncludeDocumentsInNotebooks = true;
        var notebook = Assert.Single(await held.Repository.Read(r => r.FindNotebooks(null!)));
        return (app, Assert.Single(await CaseJobsTests.Export(app, held, ExportFormat.NotebooksAsPackage, notebook)));
    }

    /// <summary>The media jobs' core whose navigation shows message boxes, each dialog answered by the navigation's Answer.</summary>
    private static async Task<(CoreApp, ViewActionJobsTests.UserNavigation)> Target()
    {
        var navigation = (ViewActionJobsTests.UserNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(ViewActionJobsTests.UserNavigation));
        var app = await RecordLoadingTests.MediaApp(b => b.RegisterInstance((INavigationService)navigation).ExternallyOwned());
        navigation.Messages = app.Get<Func<IMessageBoxViewModel>>();
        return (app, navigation);
    }
}
