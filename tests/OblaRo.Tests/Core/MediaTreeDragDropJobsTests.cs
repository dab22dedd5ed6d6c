using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Tests.Core;

/// <summary>Records dragged and dropped in the media trees, through the drag and drop listener their view binds.</summary>
[Collection(nameof(MediaTreeMenuJobs))]
public sealed class MediaTreeDragDropJobsTests
{
    /// <summary>
    /// The shell's drag and drop listener in place of the Windows program's GongDragDropListener: it raises what that raises
    /// as the mouse moves over a view and the button is released there: DragOver, then Dropping and Dropped with the same args.
    /// </summary>
    private sealed class ShellDragDrop(Lazy<IOblaRoContext> context) : DragDropListener(context)
    {
        public bool IsDropped;

        protected override bool IsDragging => false;
        protected override bool IsDropping => false;

        /// <summary>
        /// The selected rows of a tree dragged and dropped on a row of <paramref name="into"/> (the rows of the list
        /// dropped on), as the tree's list gives the drag and the list dropped on gives the drop.
        /// </summary>
        public void Drop(IMediaTreeViewModel from, Func<IReadOnlyList<object>> into, object onto, DropPosition position)
        {
            DragDropInfo Info()
            {
                var (source, rows, dragged) = (from.TreeItems.ExpandedDescendants, into(), from.TreeItems.SelectedDescendants);
                var at = rows.ToList().IndexOf(onto);
                return new DragDropInfo
                {
                    DragType = DragType.RecordTreeNodes,
                    Dragging = new ReadOnlyArray<object>(dragged.ToArray<object>(), true),
                    DraggedFromCollection = source,
                    DraggedFromIndex = source.IndexOf(dragged[0]),
                    DraggedFromLastIndex = dragged.Max(n => source.IndexOf(n)),
                    DroppedOnto = onto,
                    DroppedAtIndex = position.HasFlag(DropPosition.AfterItem) ? at + 1 : at,
                    DroppedIntoCollection = rows,
                    DropPosition = position
                };
            }
            var over = new DragDropEventArgs(Info());
            RaiseDragOver(over);
            Assert.True(over.IsHandled);
            var drop = new DragDropEventArgs(Info());
            RaiseDropping(drop);
            RaiseDropped(drop);
            IsDropped = drop.IsHandled && drop.DragDrop.IsValidDrop;
        }

        /// <summary>Rows of a tree dropped on a row of the same tree.</summary>
        public void Drop(IMediaTreeViewModel tab, ITreeNode onto, DropPosition position) =>
            Drop(tab, () => tab.TreeItems.ExpandedDescendants, onto, position);
    }

    private static readonly XNamespace Dd = "clr-namespace:GongSolutions.Wpf.DragDrop;assembly=GongSolutions.Wpf.DragDrop";

    /// <summary>The listener a view binds as its drop target's handler and, where it is a drag source, as its drag source's, on the model it shows.</summary>
    private static ShellDragDrop Bound(object model, string view, bool isDragSource, [CallerFilePath] string source = "")
    {
        var element = Assert.Single(XDocument.Load(Path.Combine(Path.GetDirectoryName(source)!, "../../../004_OblaRo/src/Views", view)).Descendants(),
            e => e.Attribute(Dd + "DragDrop.DropHandler") is not null);
        object? Resolve(string handler) => element.Attribute(Dd + "DragDrop." + handler) is { } binding
            ? model.GetType().GetProperty(Regex.Match(binding.Value, @"\{Binding (\w+)\}").Groups[1].Value)?.GetValue(model) : null;
        Assert.Equal("True", (string?)element.Attribute(Dd + "DragDrop.IsDropTarget"));
        if (isDragSource)
        {
            Assert.Equal("True", (string?)element.Attribute(Dd + "DragDrop.IsDragSource"));
            Assert.Same(Resolve("DropHandler"), Resolve("DragHandler"));
        }
        return Assert.IsType<ShellDragDrop>(Resolve("DropHandler"));
    }

    private const string Tree = "MediaTrees/MediaTree.xaml";

    /// <summary>
    /// The tab shown and opened, with the shell's Media Bar, which the sidebars join and the transcript viewer reads, and the
    /// shell's listener registered as the Windows program registers its GongDragDropListener: one for the program or one a
    /// view model.
    /// </summary>
    private static async Task<(CoreApp App, ICaseContext Held, T Tab)> OpenTab<T>([CallerFilePath] string source = "") where T : IMediaTreeViewModel
    {
        var program = File.ReadAllText(Path.Combine(Path.GetDirectoryName(source)!, "../../../004_OblaRo/src/Services/GongDragDropListener.cs"));
        var navigation = (PluginSamplesTests.SelectingNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(PluginSamplesTests.SelectingNavigation));
        var opened = await MediaTreeMenuJobsTests.OpenTab<T>(b =>
        {
            b.RegisterInstance((INavigationService)navigation).ExternallyOwned();
            var listener = b.RegisterType<ShellDragDrop>().As<IDragDropListener>();
            if (program.Contains("[ServiceRegistration(CreationPolicy.Singleton, typeof(IDragDropListener))]"))
                listener.SingleInstance();
        });
        navigation.Answer = dialog => opened.App.Navigation.Answer?.Invoke(dialog);
        return opened;
    }

    /// <summary>The user opens the tree down to the records and selects them.</summary>
    private static async Task Open(IMediaTreeViewModel tab, ICaseRecord under, params ICaseRecord[] records)
    {
        await tab.Reload(true);
        await ViewActionJobsTests.Until(() => tab.TreeItems.ReadOnly.Any(n => n.Item?.IsEquivalent(under) == true));
        var node = tab.TreeItems.OfType<ITreeRecordViewModel>().First(n => n.Item?.IsEquivalent(under) == true);
        foreach (var record in records)
            await node.ExpandToRecord(record);
        await MediaTreeMenuJobsTests.Select(tab, records);
    }

    private static ITreeRecordViewModel Row(IMediaTreeViewModel tab, ICaseRecord record) =>
        tab.TreeItems.ExpandedDescendants.OfType<ITreeRecordViewModel>().First(n => n.Item?.IsEquivalent(record) == true);

    /// <summary>The drop's work ended.</summary>
    private static Task Settled(CoreApp app) => ViewActionJobsTests.Until(() => app.Get<IWorkList>().GetWork().Count == 0);

    /// <summary>The case closed, once the drop's work has ended, and opened in the program started again: what <paramref name="read"/> reads there.</summary>
    internal static async Task<T> Reopened<T>(CoreApp app, ICaseContext held, Func<ICaseContext, Task<T>> read)
    {
        await Settled(app);
        var folder = held.CasePaths.CaseFolder;
        held.Dispose();
        await app.Get<ICaseProvider>().CloseCase();
        using var again = new CoreApp();
        var cases = again.Get<ICaseProvider>();
        Assert.True(await cases.OpenCase(folder, ExecutionStatus.None));
        Assert.True(cases.TryHold(out var reopened));
        using (reopened)
            return await read(reopened);
    }

    [Fact]
    public async Task ListsDraggedFromTheDesignationsSidebarOntoANotebookAreFiledThereOnceAndOneDroppedBeforeAnotherReordersIt()
    {
        var (app, held, tab) = await OpenTab<INotebooksTabViewModel>();
        using var _ = app;
        var trial = held.Repository.CreateRecord<Notebook>();
        trial.Name = "Trial";
        var lists = Enumerable.Range(1, 3).Select(i => held.Repository.CreateRecord<DesignationScript>()).ToArray();
        for (var i = 0; i < 3; i++)
            (lists[i].Id, lists[i].Name) = ($"DL{i + 1}", $"Doe designations {i + 1}");
        await held.Repository.Write(async w =>
        {
            foreach (var list in lists)
                await w.Save(list);
            await w.InsertRootNotebooks(-1, trial.AsReadOnlyArrayOf());
            await w.InsertNotebooks(lists[0].AsReadOnlyArrayOf<ICaseRecord>(), trial);
        });
        async Task<IEnumerable<string?>> Filed(ICaseContext c) =>
            (await MediaTreeMenuJobsTests.Notebooks(c)).Single().Children.ReadOnly.Select(e => ((DesignationScript?)e.Attachment)?.Id);

        // The designations sidebar shown beside the tab; DL2 and DL3, selected in it, dropped onto Trial.
        var sidebar = MediaTreeMenuJobsTests.Show<IDesignationsSidebarViewModel>(app);
        await sidebar.Reload(true);
        await ViewActionJobsTests.Until(() => sidebar.TreeItems.ReadOnly.Count == 3);
        await MediaTreeMenuJobsTests.Select(sidebar, lists[1], lists[2]);
        await Open(tab, trial);
        var listener = Bound(tab, Tree, isDragSource: true);
        listener.Drop(sidebar, () => tab.TreeItems.ExpandedDescendants, Row(tab, trial), DropPosition.BeforeItem | DropPosition.OnItem);
        Assert.True(listener.IsDropped);
        await ViewActionJobsTests.Until(() => Filed(held).Result.Count() == 3);
        await Settled(app);
        Assert.Equal(["DL1", "DL2", "DL3"], await Filed(held));

        // DL3, selected in Trial, dropped before DL1.
        var filed = (await MediaTreeMenuJobsTests.Notebooks(held)).Single().Children.ReadOnly;
        await Open(tab, trial, filed[2]);
        listener.Drop(tab, Row(tab, filed[0]), DropPosition.BeforeItem);
        Assert.True(listener.IsDropped);
        await ViewActionJobsTests.Until(() => Filed(held).Result.First() == "DL3");

        Assert.Equal(["DL3", "DL1", "DL2"], await Reopened(app, held, Filed));
    }

    [Fact]
    public async Task ADesignationDroppedBeforeAnotherInItsListIsMovedThere()
    {
        var (app, held, tab) = await OpenTab<IDesignationsTabViewModel>();
        using var _ = app;
        var listener = Bound(tab, Tree, isDragSource: true);
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        var script = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 1), new PageLine(7, 4));
        var toolkit = app.Get<ITranscriptToolkit>();
        using (var repo = await held.Repository.OpenReadWrite())
        {
            foreach (var (index, first, last) in new[] { (1, 8, 10), (2, 14, 16) })
                await toolkit.InsertDesignationScenes(index, script, depo, toolkit.Highlighters[0], lines.Where(l => l.PageLine.Page == 7 && l.PageLine.Line >= first && l.PageLine.Line <= last).ToReadOnly(), repo);
            await repo.CommitChanges();
        }
        async Task<IEnumerable<string>> Listed(ICaseContext c) => (await c.Repository.Read(async r =>
        {
            var all = await r.Select<DesignationScene>(new RecordRange { Order = RecordOrder.ByDisplayOrder() });
            await r.LoadAssociatedRecords(all);
            return all;
        })).Select(s => ((Designation)s.Attachment!).Limit!.PageLineRange.ToString());
        var scenes = await held.Repository.Read(r => r.Select<DesignationScene>(new RecordRange { Order = RecordOrder.ByDisplayOrder() }));

        // 7:14-7:16, selected in the list, dropped before 7:1-7:4.
        await Open(tab, script, scenes[2]);
        listener.Drop(tab, Row(tab, scenes[0]), DropPosition.BeforeItem);
        Assert.True(listener.IsDropped);
        await ViewActionJobsTests.Until(() => Listed(held).Result.First() == "7:14-7:16");

        Assert.Equal(["7:14-7:16", "7:1-7:4", "7:8-7:10"], await Reopened(app, held, Listed));
    }

    [Fact]
    public async Task ADocumentDroppedOnALineOfTheSelectedDesignationInTheTranscriptViewerIsLinkedThere()
    {
        var (app, held, documents) = await OpenTab<IDocumentsTabViewModel>();
        using var _ = app;
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        var script = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 11));
        var exhibit = held.Repository.CreateRecord<Document>();
        exhibit.Id = "EX1";
        var page = held.Repository.CreateRecord<Page>();
        await held.Repository.Write(async w =>
        {
            await w.Save(exhibit);
            await w.InsertChild(exhibit, 0, page);
        });

        // The viewer shown, on the list the user selects in the designations tab.
        var viewer = (TranscriptViewerViewModel)app.Get<ITranscriptViewerViewModel>();
        viewer.ViewAttached(new object());
        viewer.ViewAppearing();
        viewer.ViewAppeared();
        await ViewActionJobsTests.Until(() => viewer.TranscriptLines.Count > 0);
        app.Get<IOblaRoContext>().AppMessenger.Send(new RecordSelectionChangedMessage(script.AsReadOnlyArrayOf<IRecord>()));
        await ViewActionJobsTests.Until(() => viewer.SelectedDesignation is not null);

        // EX1, selected in the documents tab, dropped on 7:5.
        await Open(documents, exhibit, exhibit);
        var line = viewer.TranscriptLines.First(l => l.Item.PageLine == new PageLine(7, 5));
        var listener = Bound(viewer, "Designations/TranscriptViewerView.xaml", isDragSource: false);
        listener.Drop(documents, () => viewer.TranscriptLines, line, DropPosition.BeforeItem | DropPosition.OnItem);
        Assert.True(listener.IsDropped);
        await ViewActionJobsTests.Until(() => line.Link is not null);

        var link = Assert.Single(await Reopened(app, held, c => c.Repository.Read(r => r.Select<Link>())));
        // The exhibit's first page, linked at 7:5's time in the video.
        Assert.Equal((page.DatabaseId.ToString(), TimeSpan.FromSeconds(10)), (link.SourceId, link.StartTime));
    }
}
