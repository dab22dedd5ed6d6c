using System.Reflection;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.IO;
using IMediaBarViewModel = OblaRo.ViewModels.IMediaBarViewModel;
using IMessageBoxViewModel = OblaRo.ViewModels.IMessageBoxViewModel;

namespace OblaRo.Tests.Core;

/// <summary>
/// Scripts and notebooks taken out of one case and brought into another by the Export and Import commands behind their
/// licence gate, with the formats the media tree's Export and Import menus give them: the user answers the export dialog
/// as its view does, picks the file in the open-file dialog and reads the errors the import lists.
/// </summary>
[Collection(nameof(RecordLoading))]
public class ScriptImportJobsTests
{
    internal sealed class Export(Func<ICaseContext, IExportViewModel> models, Func<ExportSettings, ICaseContext, IExportContext> contexts, ICommandContext context)
        : ExportCommand(models, contexts, context)
    {
        public Task<CommandResult> Run(IExportCommandParameter p, ICaseContext c) => ExecuteOverride(p, c, new ExecutionStatus());
    }

    sealed class Import(Func<IImportMediaNameBatesViewModel> names, Func<IFileStatusViewModel> errors, Func<ImportSettings, ICaseContext, IImportContext> contexts, ICommandContext context)
        : ImportCommand(names, errors, contexts, context)
    {
        public Task<CommandResult> Run(IImportCommandParameter p, ICaseContext c) => ExecuteOverride(p, c, new ExecutionStatus());
    }

    /// <summary>The shell's navigation with its open-file dialog, and a media bar showing no tree, so the menu's commands find no selection.</summary>
    public class MenuNavigation : RecordEditJobsTests.FileNavigation
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == "get_MediaBar" ? DispatchProxy.Create<IMediaBarViewModel, CoreApp.Quiet>() : base.Invoke(method, args);
    }

    /// <summary>A case of its own app holding the media folder's PDF, image, video and audio file, added by Add Media, and the video's clips imported from text.</summary>
    internal sealed class Case : IDisposable
    {
        public readonly MenuNavigation User = (MenuNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(MenuNavigation));
        public CoreApp App = null!;
        public ICaseContext Held = null!;

        public static async Task<Case> Open(string name, params string[] clips)
        {
            var c = new Case();
            c.App = await RecordLoadingTests.MediaApp(shell =>
            {
                shell.RegisterInstance((INavigationService)c.User).ExternallyOwned();
                shell.RegisterType<Export>();
                shell.RegisterType<Import>();
                // The designation editor's canvas, as the viewer's in the annotation saves.
                shell.RegisterType<NavigationJobsTests.ShellPresentationThread>().As<Threading.IPresentationDispatcher>().SingleInstance();
                shell.Register(_ => DispatchProxy.Create<Drawing.ICanvasRenderer, Examples.McpHost.ConsoleShell.Absent>()).ExternallyOwned();
                shell.Register(_ => DispatchProxy.Create<Presentation.Composition.IPresentationHost, AnnotationSaveJobsTests.IdleHost>()).ExternallyOwned();
            });
            c.User.Answer = dialog => c.App.Navigation.Answer?.Invoke(dialog);
            c.User.Messages = c.App.Get<Func<IMessageBoxViewModel>>();
            c.Held = await c.App.OpenNewCase(name);
            Assert.True((await RecordLoadingTests.AddMediaToNotebooks(c.App, c.Held, RecordLoadingTests.MakeMedia(c.App))).IsCompleted);
            if (clips.Length > 0)
                Assert.Empty(await c.ImportFile(ImportFormat.ClipsAsText, "clips.txt", ["[SEGMENT=Scene.1]", .. clips]));
            return c;
        }

        /// <summary>Import from the menu in the format given, the user picking the file of these lines (and answering the import's own dialog); gives the errors listed.</summary>
        public async Task<List<IFileStatus>> ImportFile(ImportFormat format, string name, string[] lines, Func<object, object?>? answer = null)
        {
            File.WriteAllLines(User.Chosen = Path.Combine(App.Folder, name), lines);
            return await ImportFile(format, answer);
        }

        public async Task<List<IFileStatus>> ImportFile(ImportFormat format, Func<object, object?>? answer = null)
        {
            List<IFileStatus> errors = [];
            App.Navigation.Answer = dialog => dialog is IFileStatusViewModel listed ? (errors = [.. listed.Items], DialogResult.Yes).Item2 : answer?.Invoke(dialog);
            var result = await App.Get<Import>().Run(new ImportCommandParameter { Format = format }, Held);
            Assert.True(result.IsCompleted, result.HandledException?.ToString());
            return errors;
        }

        /// <summary>Export from the menu in the format given, the user choosing the file type named; gives the file written.</summary>
        public async Task<string> ExportFile(ExportFormat format, string fileType, IRecord record)
        {
            App.Navigation.Answer = dialog => dialog is ExportViewModel export
                ? RecordEditJobsTests.Accept(export, () => export.SelectedFormat = export.Formats.Single(f => f.Name == fileType)) : null;
            Assert.True((await App.Get<Export>().Run(new ExportCommandParameter { Format = format, Records = record.AsReadOnlyArrayOf<IRecord>() }, Held)).IsCompleted);
            return Assert.Single(Directory.GetFiles(Held.CasePaths.ExportsFolder));
        }

        public Task<IReadOnlyArray<TScene>> Scenes<TScript, TScene>() where TScript : class, IScriptRecord where TScene : class, ISceneRecord => Held.Repository.Read(async r =>
        {
            var script = Assert.Single(await r.Select<TScript>());
            await r.LoadChildren(script.AsReadOnlyArrayOf());
            var scenes = script.Children.ReadOnly.OfType<TScene>().OrderBy(s => s.DisplayOrder).ToReadOnly();
            await r.LoadAssociatedRecords(scenes);
            return scenes;
        });

        /// <summary>A timeline of the media of these IDs in this order, as the media tree's Add Timeline Script makes one behind the Timelines feature and the media dropped on it add their scenes.</summary>
        public Task<TimelineScript> Timeline(params string[] ids) => Script<TimelineScript, TimelineScene>(Held, ("TL1", "New Timeline"), (s, m) => s.Attachment = m, ids);

        /// <summary>A script of the media of these IDs in this order, each scene given its media by <paramref name="attach"/>.</summary>
        internal static async Task<TScript> Script<TScript, TScene>(ICaseContext held, (string Id, string Name) named, Action<TScene, IMediaRecord> attach, params string[] ids)
            where TScript : class, IScriptRecord where TScene : class, IChildRecord
        {
            var script = held.Repository.CreateRecord<TScript>();
            (script.Id, script.Name) = named;
            using var repo = await held.Repository.OpenReadWrite();
            await repo.Save(script);
            List<IChildRecord> scenes = [];
            foreach (var id in ids)
            {
                var scene = (TScene)script.CreateChild();
                attach(scene, Assert.Single(await repo.FindByMediaId(id)));
                scenes.Add(scene);
            }
            await repo.InsertChildren(script, 0, scenes.AsReadOnlyArray());
            await repo.CommitChanges();
            return script;
        }

        public void Dispose()
        {
            Held.Dispose();
            App.Dispose();
        }
    }

    [Theory]
    [InlineData]
    [InlineData("0:00:00 - 0:00:01", "0:00:00.5 - 0:00:01.5")]
    public async Task AMediaScriptsClipComesBackWithItsOwnRangeWhereThatClipIsMissingOrDiffers(params string[] clipsThere)
    {
        using var from = await Case.Open("Smith v Jones", "0:00:00 - 0:00:01", "0:00:01 - 0:00:02");
        Assert.Empty(await from.ImportFile(ImportFormat.MediaScripts, "script.txt", ["[ID=MS1 Opening]", "Contract.1", "Scene.1.2"]));
        var script = Assert.Single(await from.Held.Repository.Read(r => r.Select<MediaScript>()));
        using var to = await Case.Open("Smith v Roe", clipsThere);
        to.User.Chosen = await from.ExportFile(ExportFormat.MediaScripts, "Media Script XML File", script);

        Assert.Empty(await to.ImportFile(ImportFormat.MediaScripts));

        var scenes = await to.Scenes<MediaScript, MediaScene>();
        Assert.Equal("Contract.1", scenes[0].Attachment!.Barcode);
        var clip = Assert.IsType<Clip>(scenes[1].Attachment);
        Assert.Equal("Scene.1", clip.Parent!.Barcode);
        Assert.Equal(new TimeRange(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)), clip.TimeRange);
    }

    [Fact]
    public async Task ATimelineScriptExportsToXmlAndComesBackWithItsScenesInOrder()
    {
        using var from = await Case.Open("Smith v Jones");
        var timeline = await from.Timeline("Contract.2", "Photo.1", "Contract.1");
        using var to = await Case.Open("Smith v Roe");
        to.User.Chosen = await from.ExportFile(ExportFormat.TimelineScripts, "Timeline Script XML File", timeline);

        Assert.Empty(await to.ImportFile(ImportFormat.TimelineScripts));

        Assert.Equal(["Contract.2", "Photo.1", "Contract.1"], (await to.Scenes<TimelineScript, TimelineScene>()).Select(s => s.Attachment!.Barcode));
    }

    [Fact]
    public async Task CancelInTheImportScriptsDialogOfAScriptWhoseIdIsTakenImportsNothing()
    {
        using var from = await Case.Open("Smith v Jones");
        var timeline = await from.Timeline("Contract.2", "Photo.1");
        using var to = await Case.Open("Smith v Roe");
        to.User.Chosen = await from.ExportFile(ExportFormat.TimelineScripts, "Timeline Script XML File", timeline);
        Assert.Empty(await to.ImportFile(ImportFormat.TimelineScripts));

        var asked = false;
        to.App.Navigation.Answer = dialog => dialog is IImportScriptsViewModel scripts ? (asked = scripts.CreateNewList = true, DialogResult.Cancel).Item2 : dialog is IFileStatusViewModel ? DialogResult.Yes : null;
        await to.App.Get<Import>().Run(new ImportCommandParameter { Format = ImportFormat.TimelineScripts }, to.Held);

        Assert.True(asked);
        Assert.Single(await to.Held.Repository.Read(r => r.Select<TimelineScript>()));
    }

    [Fact]
    public async Task ImportNotebooksBringsANotebooksTextFileInAsNotebooksOfTheirOwnNames()
    {
        using var c = await Case.Open("Smith v Jones");

        Assert.Empty(await c.ImportFile(ImportFormat.Notebooks, "notebooks.txt", ["[ID=Exhibits]", "Contract", "Scene", "[ID=Pages]", "Contract.1", "Contract.2"]));

        var notebooks = await c.Held.Repository.Read(async r => { var n = await r.FindNotebooks(null!); await r.LoadChildren(n); return n; });
        string?[] Items(string name) => notebooks.Single(n => n.Name == name).Children.ReadOnly.OfType<Notebook>().Select(n => n.Attachment?.Barcode).ToArray();
        Assert.Equal(["Contract", "Scene"], Items("Exhibits"));
        Assert.Equal(["Contract.1", "Contract.2"], Items("Pages"));
    }

    [Fact]
    public async Task AnAnnotatedDesignationInAListComesBackWithItsAnnotation()
    {
        using var from = await Case.Open("Smith v Jones");
        var (depo, lines) = await CaseJobsTests.ImportTranscript(from.App, from.Held, synced: true);
        var list = await CaseJobsTests.Designate(from.App, from.Held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        // An annotation on Contract.1 from a saved-annotations file, as a package brings its annotations; then linked at the designation's first line by Add Link's steps.
        XmlUtil.Save(new[] { new OblaRo.Dto.Drawing.TreatmentDto { MediaId = "Contract.1.1" } }, from.User.Chosen = Path.Combine(from.App.Folder, "annotations.xml"), from.App.Get<IFileManager>());
        Assert.Empty(await from.ImportFile(ImportFormat.Treatments));
        using (var repo = await from.Held.Repository.OpenReadWrite())
        {
            var designation = Assert.Single(await repo.Select<Designation>());
            await from.App.Get<ITranscriptToolkit>().InsertLink(designation, designation.GetDesignationLines()[0], Assert.Single(await repo.Select<Treatment>()),
                false, false, false, false, designation.TimeRange.Begin, repo);
            await repo.CommitChanges();
        }
        using var to = await Case.Open("Smith v Roe");
        to.User.Chosen = await from.ExportFile(ExportFormat.DesignationScripts, "Designation XML File", list);

        Assert.Empty(await to.ImportFile(ImportFormat.DesignationScripts));

        var link = Assert.Single(await to.Held.Repository.Read(async r => { var links = await r.Select<Link>(); await r.LoadAssociatedRecords(links); return links; }));
        var annotation = Assert.IsType<Treatment>(link.Attachment);
        Assert.Equal("Contract.1", annotation.Parent!.Barcode);
        Assert.True(File.Exists(annotation.GetAbsoluteFilePath()));
    }

    [Fact]
    public async Task ADesignationsSavedZoomInAListComesBackWithItsFileOnItsDesignation()
    {
        using var from = await Case.Open("Smith v Jones");
        var (depo, lines) = await CaseJobsTests.ImportTranscript(from.App, from.Held, synced: true);
        var list = await CaseJobsTests.Designate(from.App, from.Held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        // A second designation below it, as the transcript viewer's Insert Selection Below adds one.
        using (var repo = await from.Held.Repository.OpenReadWrite())
        {
            var toolkit = from.App.Get<ITranscriptToolkit>();
            await toolkit.InsertDesignationScenes(1, list, depo, toolkit.Highlighters[0], lines.Where(l => l.PageLine.Line is >= 10 and <= 12).ToReadOnly(), repo);
            await repo.CommitChanges();
        }
        var editor = (DesignationEditorViewModel)from.App.Get<IDesignationEditorViewModel>();
        await list.LoadChildren(from.Held.Repository);
        // The media tree's selection of the list's first scene, which the editor shows.
        from.App.Get<IOblaRoContext>().AppMessenger.Send(new OblaRo.Messaging.RecordSelectionChangedMessage(list.Children.ReadOnly.First().AsReadOnlyArrayOf<IRecord>()));
        for (var i = 0; i < 100 && (editor.ActiveRecordSet.Designation is null || editor.IsBusy); i++)
            await Task.Delay(50);
        Assert.NotNull(editor.ActiveRecordSet.Designation);
        editor.VideoZoom = 2;
        // Saved as the editor of the Obsidian feature saves the zoom it composes (the feature's own task-local override).
        using ((IDisposable)typeof(Globals).GetMethod("OverrideObsidianFeature", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [true])!)
            await editor.SaveZoom();
        Assert.True(File.Exists(editor.ActiveRecordSet.Designation!.GetAbsoluteFilePath()));
        using var to = await Case.Open("Smith v Roe");
        // The case it comes into already holds a designation of the same transcript, in a list renamed, so the list's take new IDs.
        var (toDepo, toLines) = await CaseJobsTests.ImportTranscript(to.App, to.Held, synced: true);
        var other = await CaseJobsTests.Designate(to.App, to.Held, toDepo, toLines, new PageLine(7, 20), new PageLine(7, 22));
        other.Id = "DL2";
        await to.Held.Repository.Write(w => w.Update(other.AsReadOnlyArrayOf<IRecord>()));
        to.User.Chosen = await from.ExportFile(ExportFormat.DesignationScripts, "Designation XML File", list);

        Assert.Empty(await to.ImportFile(ImportFormat.DesignationScripts));

        var designations = await to.Held.Repository.Read(async r => { var all = await r.Select<Designation>(); await r.LoadAssociatedRecords(all); return all; });
        Assert.Equal(3, designations.Count);
        var zoomed = Assert.Single(designations, d => File.Exists(d.GetAbsoluteFilePath()));
        Assert.Equal("7:3-7:5", zoomed.Limit!.PageLineRange.ToString());
        Assert.Equal("Fit", XmlUtil.Load<OblaRo.Dto.Drawing.TreatmentDto>(zoomed.GetAbsoluteFilePath())!.Media!.Layout!.Type);
    }
}
