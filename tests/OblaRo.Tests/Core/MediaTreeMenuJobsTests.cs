/*
 * Drives the media tree's right-click menu end to end against a real case. Each test builds an
 * app, opens a new case and seeds records through the case repository. It then shows a media bar
 * tab, selects records in its tree and runs a menu action, and finally reads the repository back
 * to check what was written. Dialogs the actions open are answered by assigning Navigation.Answer
 * before the action runs. Commands behind the licence gate are reached through small subclasses
 * that call their protected CanExecuteOverride or ExecuteOverride directly, and the internal
 * static helpers carry the shared open, select and read-back steps.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Designations;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Tests.Core;

/// <summary>
/// Puts this class in an xUnit collection with parallelization disabled, so its tests do not run
/// alongside other collections; only the marker class's name is used, so it needs no body.
/// </summary>
[CollectionDefinition(nameof(MediaTreeMenuJobs), DisableParallelization = true)]
public sealed class MediaTreeMenuJobs;

/// <summary>The media tree's contextual menu, through the commands its view binds, behind their licence gate.
/// The trees load and select on their own threads, so these run alone.</summary>
[Collection(nameof(MediaTreeMenuJobs))]
public sealed class MediaTreeMenuJobsTests
{
    /// <summary>
    /// Exposes AddNewRecordCommand's protected ExecuteOverride, so the command's own steps run
    /// directly with a fresh ExecutionStatus.
    /// </summary>
    private sealed class AddNew(Func<ICaseContext, IEditRecordViewModel> factory, ICommandContext context) : AddNewRecordCommand(factory, context)
    {
        public Task<CommandResult> Run(IAddNewRecordCommandParameter p, ICaseContext c) => ExecuteOverride(p, c, new ExecutionStatus());
    }

    [Fact]
    public async Task AddNewSavesTheRecordTheUserAcceptsInTheCase()
    {
        // Both the app and the case are disposed when the test ends; using declarations dispose in
        // reverse order, so the case goes first.
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        string? edited = null;
        // Records the edited record's name as the dialog shows it and accepts with Yes; the tuple
        // lets one expression do both and yields Item2. Any other dialog gets null.
        app.Navigation.Answer = dialog => dialog is IEditRecordViewModel edit ? (edited = edit.Record?.Name, DialogResult.Yes).Item2 : null;
        // The notebook is built in memory and not written here, so finding it in the repository
        // afterwards shows that the accepted edit saved it.
        var notebook = new Notebook(app.Get<IDataContext>()) { Name = "Exhibits for trial" };
        var command = new AddNew(app.Get<Func<ICaseContext, IEditRecordViewModel>>(), app.Get<ICommandContext>());

        // The notebook is the single record of the parameter, and held is the case it is added to.
        var result = await command.Run(new AddNewRecordCommandParameter { Records = notebook.AsReadOnlyArrayOf<IRecord>() }, held);

        // If the command did not complete, the failure message carries the exception it handled.
        Assert.True(result.IsCompleted, result.HandledException?.ToString());
        Assert.Equal("Exhibits for trial", edited);
        Assert.Contains(await held.Repository.Read(r => r.Select<Notebook>()), n => n.Name == "Exhibits for trial");
    }

    /// <summary>The tab shown and opened, as the media bar shows it; its file system items are the shell's, and no job here reads one.</summary>
    internal static async Task<(CoreApp App, ICaseContext Held, T Tab)> OpenTab<T>(Action<ContainerBuilder>? shell = null) where T : IMediaTreeViewModel
    {
        // Resolving an IFilesystemItem throws, so any job that reaches for the shell's file items
        // fails at once. The optional shell action runs afterwards, so a test's own registrations
        // come last and, in Autofac, become the defaults.
        var app = new CoreApp(builder => { builder.Register<IFilesystemItem>((_, _) => throw new NotSupportedException()); shell?.Invoke(builder); });
        // The case is not disposed here; the caller owns both the app and the case and disposes
        // them.
        var held = await app.OpenNewCase("Smith v Jones");
        return (app, held, Show<T>(app));
    }

    /// <summary>Another tab of the media bar shown and opened.</summary>
    internal static T Show<T>(CoreApp app) where T : IMediaTreeViewModel
    {
        // The tab is resolved from the container and walked through attach, appearing and
        // appeared, in the order a view shown on screen would call them.
        var tab = app.Get<T>();
        tab.ViewAttached(new object());
        tab.ViewAppearing();
        tab.ViewAppeared();
        // The right-clicks below load the tree; a load of its own, started as it opens, would race them.
        tab.AutoLoad = false;
        // Opening comes after AutoLoad is turned off, so the open itself starts no load.
        tab.IsOpened = true;
        return tab;
    }

    /// <summary>The tree's right-click menu as it opens on the records the user selected.</summary>
    internal static async Task<MediaTreeContextualMenuViewModel> RightClick(IMediaTreeViewModel tab, params ICaseRecord[] records)
    {
        // The awaited reload comes before the selection, so the records have nodes in the tree to
        // be selected.
        await tab.Reload(true);
        await Select(tab, records);
        // The menu model is cast to its concrete type, and the test fails here unless
        // PrepareForShow returns true for this selection.
        var menu = (MediaTreeContextualMenuViewModel)tab.ContextualMenuModel!;
        Assert.True(menu.PrepareForShow());
        return menu;
    }

    /// <summary>The tree's selection reaches the tab's selected items a moment after the user's click.</summary>
    internal static async Task Select(IMediaTreeViewModel tab, params ICaseRecord[] records)
    {
        // A reload the last change started may still replace the nodes: the click is made again until it holds,
        // now and then after a click elsewhere, as a click on the selected row changes nothing the tree would announce,
        // and after the tree is reloaded, as a load that read the case before the last change may have cancelled ours.
        var i = 0;
        // At most 200 tries 50 ms apart, about ten seconds. On the tries where i is 19, 39, 59 and
        // so on, the tree is reloaded and the selection cleared before it is set again. The loop
        // asserts nothing, so a selection that never holds surfaces in the caller's next check.
        do
        {
            if (i % 20 == 19)
            {
                await tab.Reload(true);
                tab.TreeItems.SetItemSelection(ReadOnlyArray<ICaseRecord>.Empty);
            }
            tab.TreeItems.SetItemSelection(records.AsReadOnlyArray());
            await Task.Delay(50);
        } while (++i < 200 && !records.All(r => tab.SelectedItems.Any(s => s.IsEquivalent(r))));
    }

    /// <summary>The root notebooks in their order, with their children and the records these are filed for.</summary>
    internal static async Task<IReadOnlyArray<Notebook>> Notebooks(ICaseContext held) => await held.Repository.Read(async r =>
    {
        // The parent-key filter of 0 picks the root notebooks, and display order lets callers
        // compare names in sequence.
        var all = await r.Select<Notebook>(new RecordRange(new NotebookParentKeyFilter(0)) { Order = RecordOrder.ByDisplayOrder() });
        // Children of all the notebooks are loaded in one call, then each notebook's children get
        // their associated records, so callers can read each child's attachment.
        await r.LoadChildren(all);
        foreach (var notebook in all)
            await r.LoadAssociatedRecords(notebook.Children.ReadOnly);
        return all;
    });

    [Fact]
    public async Task ScriptsAreAddedToTheSelectedNotebookAndTheNotebookFiledInANewOneFromTheMenu()
    {
        // The tuple is deconstructed, so the two using declarations take over disposal; the case
        // is disposed before the app.
        var (app, held, tab) = await OpenTab<INotebooksTabViewModel>();
        using var _ = app;
        using var __ = held;
        // Every edit dialog the add actions open is accepted unchanged.
        app.Navigation.Answer = dialog => dialog is IEditRecordViewModel ? DialogResult.Yes : null;
        var trial = held.Repository.CreateRecord<Notebook>();
        trial.Name = "Trial";
        // The notebook is written before the first right-click, so the reload inside RightClick
        // finds it.
        await held.Repository.Write(w => w.InsertRootNotebooks(-1, trial.AsReadOnlyArrayOf()));

        // Each action gets a fresh right-click, so the tree is reloaded and the notebook selected
        // again after the previous write.
        await (await RightClick(tab, trial)).AddMediaScriptToSelected();
        await (await RightClick(tab, trial)).AddDesignationScriptToSelected();
        // Each list is filed in the notebook as an entry attached to it.
        Assert.Equal(2, (await Notebooks(held)).Single().ChildCount);
        // The two counts are summed: one new designation list plus one new media script gives 2.
        Assert.Equal(2, (await held.Repository.Read(r => r.Select<DesignationScript>())).Count + (await held.Repository.Read(r => r.Select<MediaScript>())).Count);

        await (await RightClick(tab, trial)).AddSelectedToNewNotebook();
        // The trial notebook must now be the only child of a root notebook named New Notebook.
        Assert.Equal("Trial", Assert.Single((await Notebooks(held)).Single(n => n.Name == "New Notebook").Children).Name);

        await (await RightClick(tab, trial)).InsertNotebookAtSelected(false);
        // Three roots are expected afterwards, in display order: Trial between two notebooks named
        // New Notebook.
        Assert.Equal(["New Notebook", "Trial", "New Notebook"], (await Notebooks(held)).Select(n => n.Name));
    }

    [Fact]
    public async Task ADesignationListIsSortedByPageLineFromTheMenu()
    {
        var (app, held, tab) = await OpenTab<IDesignationsTabViewModel>();
        using var _ = app;
        using var __ = held;
        // A synced transcript is imported, then a designation over 7:10 to 7:14 gives the list its
        // first entry.
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        var script = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 10), new PageLine(7, 14));
        var toolkit = app.Get<ITranscriptToolkit>();
        using (var repo = await held.Repository.OpenReadWrite())
        {
            await toolkit.InsertDesignationScenes(1, script, depo, toolkit.Highlighters[0], lines.Where(l => l.PageLine.Page == 7 && l.PageLine.Line <= 5).ToReadOnly(), repo);
            // Committed before the block ends, so the reload inside RightClick reads the new
            // scene.
            await repo.CommitChanges();
        }

        // The menu opens on the list itself, so the sort acts on the list's child scenes.
        await (await RightClick(tab, script)).SortChildDesignationScenes(false, false, true);

        var scenes = await held.Repository.Read(async r =>
        {
            // All scenes are read in display order, with their associated records loaded, so each
            // attachment is a Designation with its limit.
            var all = await r.Select<DesignationScene>(new RecordRange { Order = RecordOrder.ByDisplayOrder() });
            await r.LoadAssociatedRecords(all);
            return all;
        });
        // After sorting, 7:1-7:5 comes ahead of 7:10-7:14.
        Assert.Equal(["7:1-7:5", "7:10-7:14"], scenes.Select(s => ((Designation)s.Attachment!).Limit!.PageLineRange.ToString()));
    }

    [Fact]
    public async Task AnnotationsAreCopiedFromOneDocumentsPageAndPastedOnAnothersFromTheMenu()
    {
        // The media app gets the same throwing file item registration as OpenTab, plus one
        // clipboard instance shared by copy and paste.
        using var app = await RecordLoadingTests.MediaApp(builder =>
        {
            builder.Register<IFilesystemItem>((_, _) => throw new NotSupportedException());
            builder.RegisterType<DiagnosticsDialogJobsTests.ShellClipboard>().As<IClipboard>().SingleInstance();
        });
        using var held = await app.OpenNewCase("Smith v Jones");
        var media = RecordLoadingTests.MakeMedia(app);
        // Copying the PDF gives a second document with the same pages; their first pages are then
        // found by the media IDs Contract.1 and Lease.1.
        File.Copy(Path.Combine(media, "Contract.pdf"), Path.Combine(media, "Lease.pdf"));
        Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, media)).IsCompleted);
        var pages = await held.Repository.Read(r => r.Select<Page>());
        var (from, to) = (pages.First(p => p.MediaId.ToString() == "Contract.1"), pages.First(p => p.MediaId.ToString() == "Lease.1"));
        // A mark on the Contract's first page, filed as the viewer's Save Annotation files one.
        using (var repo = await held.Repository.OpenReadWrite())
        {
            // The mark is created as a child of the page and linked to it through L2Id. It is
            // saved, then the page itself is updated, and both go in one commit.
            await from.LoadChildren(repo);
            var mark = from.CreateChild();
            mark.L2Id = from.AutoId;
            from.Children.Add(mark);
            await repo.Save(mark);
            await repo.Update(from.AsReadOnlyArrayOf<IRecord>());
            await repo.CommitChanges();
        }
        var tab = Show<IDocumentsTabViewModel>(app);

        // The user opens both documents and right-clicks a page of each in turn.
        await tab.Reload(true);
        // Waits up to 200 polls of 50 ms for both documents to show as record nodes, because the
        // reload fills the tree in the background.
        for (var i = 0; i < 200 && tab.TreeItems.OfType<ITreeRecordViewModel>().Count(n => n.Item is Document) < 2; i++)
            await Task.Delay(50);
        foreach (var (document, page) in new[] { ("Contract", from), ("Lease", to) })
            await tab.TreeItems.OfType<ITreeRecordViewModel>().First(n => n.Item is Document d && d.Id == document).ExpandToRecord(page);
        var menu = (MediaTreeContextualMenuViewModel)tab.ContextualMenuModel!;
        // One menu instance is prepared again for each selection: copy on the Contract page first,
        // then paste on the Lease page.
        foreach (var page in new[] { from, to })
        {
            await Select(tab, page);
            Assert.True(menu.PrepareForShow());
            await (page == from ? menu.Target.CopyAnnotations() : menu.Target.PasteAnnotations());
        }

        var marks = await held.Repository.Read(r => r.Select<Treatment>());
        // Two treatments are expected, one on each page: the original mark and the pasted copy.
        // Ordering the L2Id values makes the check independent of read order.
        Assert.Equal([from.AutoId, to.AutoId], marks.Select(t => t.L2Id).Order());
    }

    [Fact]
    public async Task ADesignationSelectedUnderItsListIsEditedFromTheMenu()
    {
        var (app, held, tab) = await OpenTab<IDesignationsTabViewModel>();
        using var _ = app;
        using var __ = held;
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        // A single designation over 7:3 to 7:11 makes exactly one scene, which is read back to
        // expand the tree to.
        await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 11));
        var scene = (await held.Repository.Read(r => r.Select<DesignationScene>())).Single();
        // The edit dialog goes through its view lifecycle, is renamed, then closed with Yes.
        // TryClose's result is read synchronously, and a refused close answers Cancel.
        app.Navigation.Answer = dialog =>
        {
            if (dialog is not AddMediaRecordViewModel edit) return null;
            edit.ViewAttached(new object());
            edit.ViewAppearing();
            edit.ViewAppeared();
            edit.EditRecord!.Name = "Doe re-direct";
            return edit.TryClose(DialogResult.Yes).Result ? DialogResult.Yes : DialogResult.Cancel;
        };

        // The user opens the list and right-clicks the designation under it.
        await tab.Reload(true);
        // Polls until the list appears among the record nodes, at most 200 times, 50 ms apart.
        for (var i = 0; i < 200 && !tab.TreeItems.OfType<ITreeRecordViewModel>().Any(n => n.Item is DesignationScript); i++)
            await Task.Delay(50);
        await tab.TreeItems.OfType<ITreeRecordViewModel>().First(n => n.Item is DesignationScript).ExpandToRecord(scene);
        await Select(tab, scene);
        var menu = (MediaTreeContextualMenuViewModel)tab.ContextualMenuModel!;
        Assert.True(menu.PrepareForShow());
        // CanEditDesignation must hold for a scene selected under its list before the edit runs.
        Assert.True(menu.CanEditDesignation);
        await menu.EditSelectedDesignation();

        // Exactly one Designation record exists afterwards, and it carries the new name.
        Assert.Equal("Doe re-direct", Assert.Single(await held.Repository.Read(r => r.Select<Designation>())).Name);
    }

    [Fact]
    public async Task OverlappingDesignationsOfAListAreTrimmedFromTheMenu()
    {
        var (app, held, tab) = await OpenTab<IDesignationsTabViewModel>();
        using var _ = app;
        using var __ = held;
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        var script = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 11));
        var toolkit = app.Get<ITranscriptToolkit>();
        using (var repo = await held.Repository.OpenReadWrite())
        {
            await toolkit.InsertDesignationScenes(1, script, depo, toolkit.Highlighters[0], lines.Where(l => l.PageLine.Page == 7 && l.PageLine.Line is >= 10 and <= 14).ToReadOnly(), repo);
            await repo.CommitChanges();
        }
        // The user looks the dialog over and accepts it.
        app.Navigation.Answer = dialog =>
        {
            if (dialog is not RemoveDesignationOverlapsViewModel remove) return null;
            remove.ViewAttached(new object());
            remove.ViewAppearing();
            remove.ViewAppeared();
            // Spins on this thread for up to five seconds until the dialog's highlighter
            // priorities are filled, then accepts.
            SpinWait.SpinUntil(() => remove.HighlighterPriorities.Count > 0, 5000);
            return remove.TryClose(DialogResult.Yes).Result ? DialogResult.Yes : DialogResult.Cancel;
        };

        await (await RightClick(tab, script)).RemoveDesignationOverlaps();

        // The later designation gives up the lines the earlier one holds.
        var lists = await held.Repository.Read(async r =>
        {
            var all = await r.Select<DesignationScript>();
            await r.LoadChildren(all.ToReadOnlyWhereOfType<IParentRecord>());
            foreach (var list in all)
                await r.LoadAssociatedRecords(list.Children.ReadOnly);
            return all.Select(l => string.Join(", ", l.Children.ReadOnly.Select(s => ((Designation)s.Attachment!).Limit!.PageLineRange)));
        });
        Assert.Equal(["7:3-7:11, 7:12-7:14"], lists);
    }

    /// <summary>Split Designation List behind its licence gate.</summary>
    private sealed class Split(Func<ICaseContext, ISplitDesignationListViewModel> dialogs, ITranscriptToolkit toolkit, ICommandContext context)
        : SplitDesignationListCommand(dialogs, toolkit, context)
    {
        /// <summary>
        /// CanRun and Run expose the protected gate check and the command's steps, given the
        /// parameter the menu's binding passes.
        /// </summary>
        public bool CanRun(IRecordCommandParameter p, ICaseContext c) => CanExecuteOverride(p, c);
        public Task<CommandResult> Run(IRecordCommandParameter p, ICaseContext c) => ExecuteOverride(p, c, new ExecutionStatus());
    }

    [Fact]
    public async Task ADesignationListIsSplitFromTheMenu()
    {
        var (app, held, tab) = await OpenTab<IDesignationsTabViewModel>();
        using var _ = app;
        using var __ = held;
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        // Two designations, 7:3-7:5 and then 7:10-7:12 behind it, give the list two entries to
        // split.
        var script = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        var toolkit = app.Get<ITranscriptToolkit>();
        using (var repo = await held.Repository.OpenReadWrite())
        {
            await toolkit.InsertDesignationScenes(1, script, depo, toolkit.Highlighters[0], lines.Where(l => l.PageLine.Page == 7 && l.PageLine.Line is >= 10 and <= 12).ToReadOnly(), repo);
            await repo.CommitChanges();
        }
        // The user gives the first new list's ID and accepts the dialog.
        app.Navigation.Answer = dialog =>
        {
            if (dialog is not SplitDesignationListViewModel split) return null;
            split.ViewAttached(new object());
            split.ViewAppearing();
            split.ViewAppeared();
            // DX1 is the first new list's ID; the second new list is expected below as DX2.
            split.MediaId = "DX1";
            return split.TryClose(DialogResult.Yes).Result ? DialogResult.Yes : DialogResult.Cancel;
        };

        // Bound takes the menu, the view's XAML path and the header text, and returns the command
        // and parameter bound to that item, so the run below uses what the view would pass.
        var (command, parameter) = PresentationToolbarJobsTests.Bound(await RightClick(tab, script), "MediaTrees/MediaTreeContextualMenuView.xaml", "Header", "Split designation list");
        // The bound command is checked by interface, then a fresh Split runs the gated steps with
        // that same parameter.
        Assert.IsAssignableFrom<ISplitDesignationListCommand>(command);
        var split = new Split(app.Get<Func<ICaseContext, ISplitDesignationListViewModel>>(), toolkit, app.Get<ICommandContext>());
        Assert.True(split.CanRun((IRecordCommandParameter)parameter!, held));
        var result = await split.Run((IRecordCommandParameter)parameter!, held);

        Assert.True(result.IsCompleted, result.HandledException?.ToString());
        // One new list a designation, each with its own copy; the list split stays as it was.
        var lists = await held.Repository.Read(async r =>
        {
            var all = await r.Select<DesignationScript>();
            await r.LoadChildren(all.ToReadOnlyWhereOfType<IParentRecord>());
            foreach (var list in all)
                await r.LoadAssociatedRecords(list.Children.ReadOnly);
            return all.Select(l => $"{l.Id}: " + string.Join(", ", l.Children.ReadOnly.Select(s => ((Designation)s.Attachment!).Limit!.PageLineRange)));
        });
        // Ordered as strings, so the read order of the lists does not matter; DL1 keeps both of
        // its ranges.
        Assert.Equal(["DL1: 7:3-7:5, 7:10-7:12", "DX1: 7:3-7:5", "DX2: 7:10-7:12"], lists.Order());
        // Four designations in all: the original two plus one copy in each new list.
        Assert.Equal(4, (await held.Repository.Read(r => r.Select<Designation>())).Count);
    }

    /// <summary>The delete the menu asks for, run behind the licence gate as the command's own steps.</summary>
    internal sealed class GatedDelete(IMediaProvider media, IMediaContext mediaContext, ICommandContext context) : DeleteRecordsCommand(media, mediaContext, context), IDeleteRecordsCommand
    {
        /// <summary>
        /// Holds the parameter the menu handed to Execute; Run later replays it through
        /// ExecuteOverride.
        /// </summary>
        public IDeleteRecordsCommandParameter? Asked;
        /// <summary>
        /// The explicit interface Execute only records the parameter and reports Completed, so
        /// nothing is deleted until the test calls Run.
        /// </summary>
        Task<CommandResult> ICommand<IDeleteRecordsCommandParameter>.Execute(IDeleteRecordsCommandParameter parameter) { Asked = parameter; return Task.FromResult(CommandResult.Completed); }
        public Task<CommandResult> Run(ICaseContext c) => ExecuteOverride(Asked, c, new ExecutionStatus());
    }

    [Fact]
    public async Task TheLaterEntriesOfTheSameListInANotebookAreRemovedAsDuplicatesFromTheMenu()
    {
        // A DispatchProxy built on UserNavigation is registered as the app's INavigationService,
        // and its Messages and Answer are set once the app exists.
        var navigation = (ViewActionJobsTests.UserNavigation)System.Reflection.DispatchProxy.Create(typeof(INavigationService), typeof(ViewActionJobsTests.UserNavigation));
        var (app, held, tab) = await OpenTab<INotebooksTabViewModel>(b =>
        {
            b.RegisterInstance((INavigationService)navigation).ExternallyOwned();
            // Registered as the delete command and as itself, single instance, so the menu's
            // request and app.Get<GatedDelete>() reach the same object and its captured parameter.
            b.RegisterType<GatedDelete>().As<IDeleteRecordsCommand>().AsSelf().SingleInstance();
        });
        using var _ = app;
        using var __ = held;
        navigation.Messages = app.Get<Func<IMessageBoxViewModel>>();
        // Every message box is answered Yes, confirming the removal.
        navigation.Answer = dialog => dialog is IMessageBoxViewModel ? DialogResult.Yes : null;
        var (trial, script) = (held.Repository.CreateRecord<Notebook>(), held.Repository.CreateRecord<DesignationScript>());
        trial.Name = "Trial";
        await held.Repository.Write(async w =>
        {
            await w.Save(script);
            await w.InsertRootNotebooks(-1, trial.AsReadOnlyArrayOf());
            // The same list is filed three times in the notebook, making three entries that point
            // at one script.
            await w.InsertNotebooks(new ICaseRecord[] { script, script, script }.AsReadOnlyArray(), trial);
        });

        await (await RightClick(tab, trial)).RemoveDuplicates();
        var delete = app.Get<GatedDelete>();
        Assert.True((await delete.Run(held)).IsCompleted);

        // Two of the three entries are handed to the delete, and one remains as the notebook's
        // only child.
        Assert.Equal(2, delete.Asked!.Records!.Count);
        Assert.Equal(1, (await Notebooks(held)).Single().ChildCount);
    }

    [Fact]
    public async Task ASelectionHoldingTheNotebookItselfIsAddedToItWithoutTheNotebook()
    {
        var (app, held, _) = await OpenTab<INotebooksTabViewModel>();
        using var __ = app;
        using var ___ = held;
        var (trial, script) = (held.Repository.CreateRecord<Notebook>(), held.Repository.CreateRecord<DesignationScript>());
        trial.Name = "Trial";
        await held.Repository.Write(async w =>
        {
            await w.Save(script);
            await w.InsertRootNotebooks(-1, trial.AsReadOnlyArrayOf());
            await w.InsertNotebooks(script.AsReadOnlyArrayOf<ICaseRecord>(), trial);
        });

        // Add to notebook, as the menu files the selected items: the notebook itself, then a list.
        await held.Repository.Write(w => w.InsertNotebooks(new ICaseRecord[] { trial, script }.AsReadOnlyArray(), trial));

        // Two children: the earlier entry and the new one, both attached to the list, and no entry
        // for the notebook.
        var children = (await Notebooks(held)).Single().Children.ReadOnly;
        Assert.Equal(2, children.Count);
        Assert.All(children, c => Assert.True(c.Attachment?.IsEquivalent(script)));
    }

    [Fact]
    public async Task ADepositionOpensItsMenuAndAListGetsADesignationListOrMediaScriptAddedFromIt()
    {
        // The transcripts tab opens first; the designations and media scripts tabs are shown later
        // on the same app.
        var (app, held, transcripts) = await OpenTab<ITranscriptsTabViewModel>();
        using var _ = app;
        using var __ = held;
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        var designations = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 11));
        var media = held.Repository.CreateRecord<MediaScript>();
        (media.Id, media.Name) = ("MS1", "Openings");
        await held.Repository.Write(w => w.Save(media));

        app.Navigation.Answer = dialog => dialog is IEditRecordViewModel ? DialogResult.Yes : null;

        // The right-click on the deposition only checks that the menu recognises it as one.
        Assert.True((await RightClick(transcripts, depo)).IsDeposition);
        // Each further menu comes from its own newly shown tab and is opened on that tab's record.
        var menu = await RightClick(Show<IDesignationsTabViewModel>(app), designations);
        Assert.True(menu.HasDesignationScriptOptions && menu.CanAddDesignationScript);
        await menu.AddDesignationScriptToSelected();
        menu = await RightClick(Show<IMediaScriptsTabViewModel>(app), media);
        Assert.True(menu.HasMediaScriptOptions && menu.CanAddMediaScript);
        await menu.AddMediaScriptToSelected();

        // Two of each: the one made above plus the one the menu added.
        Assert.Equal(2, (await held.Repository.Read(r => r.Select<DesignationScript>())).Count);
        Assert.Equal(2, (await held.Repository.Read(r => r.Select<MediaScript>())).Count);
    }

    [Fact]
    public async Task AHighlighterChosenInAListsMenuIsSavedWhenTheMenuCloses()
    {
        var (app, held, tab) = await OpenTab<IDesignationsTabViewModel>();
        using var _ = app;
        using var __ = held;
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        var script = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 11));
        // Highlighters[1] is the one the user checks in the menu below.
        var other = app.Get<ITranscriptToolkit>().Highlighters[1];

        // The user opens the list to see its designations (the tree loads a list's children as it opens); the menu's view: it
        // opens prepared, shows the list's highlighter once the tree holds them, the user checks another one, and it closes.
        await tab.Reload(true);
        // Until waits for the list's node to appear before it is expanded.
        await ViewActionJobsTests.Until(() => tab.TreeItems.ReadOnly.Any(n => n.Item?.IsEquivalent(script) == true));
        tab.TreeItems.ReadOnly.First(n => n.Item?.IsEquivalent(script) == true).IsExpanded = true;
        var menu = await RightClick(tab, script);
        // Up to 100 polls 50 ms apart, preparing the menu again each time, until some highlighter
        // shows as selected; every PrepareForShow must still return true.
        for (var i = 0; i < 100 && !menu.Highlighters.Any(h => h.IsSelected); i++)
        {
            await Task.Delay(50);
            Assert.True(menu.PrepareForShow());
        }
        // The view lifecycle runs attached to appeared before the user's check, then disappearing
        // and disappeared after it, which is when the save starts.
        menu.ViewAttached(new object());
        menu.ViewAppearing();
        menu.ViewAppeared();
        menu.Highlighters.Single(h => h.Value.Id == other.Id).IsSelected = true;
        menu.ViewDisappearing();
        menu.ViewDisappeared();

        // The menu saves as it closes, on its own thread.
        Task<int> Saved() => held.Repository.Read(async r =>
        {
            var designation = (await r.Select<Designation>()).Single();
            await r.LoadAssociatedRecords(designation.AsReadOnlyArrayOf<IRecord>());
            return designation.Limit!.HighlighterId;
        });
        // Polls up to 200 times, 50 ms apart, until the stored highlighter ID matches, then
        // asserts it once more.
        for (var i = 0; i < 200 && await Saved() != other.Id; i++)
            await Task.Delay(50);
        Assert.Equal(other.Id, await Saved());
    }

    /// <summary>The document items' commands, run behind their licence gate with the parameter the items pass.</summary>
    private sealed class Admit(ICommandContext c) : MarkMediaAsAdmittedCommand(c)
    {
        /// <summary>
        /// Each subclass only exposes ExecuteOverride, run with the RecordCommandParameter the menu
        /// hands out.
        /// </summary>
        public Task<CommandResult> Run(IRecordCommandParameter p, ICaseContext h) => ExecuteOverride(p, h, new ExecutionStatus());
    }

    private sealed class Unadmit(ICommandContext c) : UnmarkMediaAsAdmittedCommand(c)
    {
        public Task<CommandResult> Run(IRecordCommandParameter p, ICaseContext h) => ExecuteOverride(p, h, new ExecutionStatus());
    }

    private sealed class Bates(Func<IAddBatesNumbersViewModel> dialog, IBatesNumberingService bates, ICommandContext c) : AddBatesNumbersCommand(dialog, bates, c)
    {
        public Task<CommandResult> Run(IRecordCommandParameter p, ICaseContext h) => ExecuteOverride(p, h, new ExecutionStatus());
    }

    private sealed class Optimize(Func<IOptimizeMediaViewModel> dialog, Func<IPdfOptimizer> optimizer, IMediaContext media, ICommandContext c) : OptimizeMediaCommand(dialog, optimizer, media, c)
    {
        public async Task<CommandResult> Run(IRecordCommandParameter p, ICaseContext h)
        {
            // A file it could not optimize is reported in the status, and the command still completes.
            var status = new ExecutionStatus();
            // Errors in the status fail the test even when the command itself reports completion.
            var result = await ExecuteOverride(p, h, status);
            Assert.False(status.HasErrors, string.Join("; ", status.Exceptions));
            return result;
        }
    }

    [Fact]
    public async Task ADocumentIsMarkedAdmittedAndUnmarkedBatesNumberedAndOptimizedFromTheMenu()
    {
        // The optimizer unloads the file from a presentation that shows nothing.
        var navigation = (RecordEditJobsTests.FileNavigation)System.Reflection.DispatchProxy.Create(typeof(INavigationService), typeof(RecordEditJobsTests.FileNavigation));
        using var app = await RecordLoadingTests.MediaApp(b =>
        {
            b.Register<IFilesystemItem>((_, _) => throw new NotSupportedException());
            b.RegisterInstance((INavigationService)navigation).ExternallyOwned();
            // The four command subclasses are registered so app.Get can build them with their
            // constructor dependencies.
            foreach (var command in new[] { typeof(Admit), typeof(Unadmit), typeof(Bates), typeof(Optimize) })
                b.RegisterType(command);
        });
        navigation.Answer = dialog => app.Navigation.Answer?.Invoke(dialog);
        navigation.Messages = app.Get<Func<IMessageBoxViewModel>>();
        using var held = await app.OpenNewCase("Smith v Jones");
        Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, RecordLoadingTests.MakeMedia(app))).IsCompleted);
        // A qpdf folder named for the platform architecture is created under the install folder,
        // holding a symbolic link to the qpdf binary at the system path.
        var qpdf = Directory.CreateDirectory(Path.Combine(((Paths)app.Get<IPaths>()).InstallFolder, "qpdf-" + Globals.Platform.Runtime.GetArchitectureName())).FullName;
        File.CreateSymbolicLink(Path.Combine(qpdf, "qpdf"), "/usr/bin/qpdf");
        // The Bates dialog is accepted with first number SMITH000001, and the optimize dialog with
        // Yes.
        app.Navigation.Answer = dialog => dialog is AddBatesNumbersViewModel bates ? RecordEditJobsTests.Accept(bates, () => bates.FirstBatesNumber = "SMITH000001")
            : dialog is IOptimizeMediaViewModel ? DialogResult.Yes : null;
        var contract = (await held.Repository.Read(r => r.Select<Document>())).Single(d => d.Id == "Contract");
        var tab = Show<IDocumentsTabViewModel>(app);
        // Read fetches Contract again each time, so the admitted flag is checked against storage,
        // not the record already in memory.
        Task<Document> Read() => held.Repository.Read(async r => (await r.Select<Document>()).Single(d => d.Id == "Contract"));

        var menu = await RightClick(tab, contract);
        Assert.True(menu.CanMarkAsAdmitted && menu.CanAddBatesNumbers && menu.CanOptimizePdf);
        Assert.True((await app.Get<Admit>().Run(menu.RecordCommandParameter, held)).IsCompleted);
        Assert.True((await Read()).IsAdmitted);
        // The menu opens again after admitting, so CanUnmarkAsAdmitted reflects the new state.
        menu = await RightClick(tab, contract);
        Assert.True(menu.CanUnmarkAsAdmitted);
        Assert.True((await app.Get<Unadmit>().Run(menu.RecordCommandParameter, held)).IsCompleted);
        Assert.False((await Read()).IsAdmitted);
        // Bates numbering and optimizing reuse the parameter of the second menu.
        Assert.True((await app.Get<Bates>().Run(menu.RecordCommandParameter, held)).IsCompleted);
        Assert.True((await app.Get<Optimize>().Run(menu.RecordCommandParameter, held)).IsCompleted);

        var pages = (await held.Repository.Read(r => r.Select<Page>())).Where(p => p.MediaId.ToString().StartsWith("Contract."));
        // Contract's pages are numbered in turn from SMITH000001, giving 000001 and 000002.
        Assert.Equal(["SMITH000001", "SMITH000002"], pages.Select(p => p.BatesNumber).Order());
        // A linearized PDF carries its linearization dictionary at the start of the file, so
        // finding /Linearized in the first 1000 characters shows the file was rewritten.
        Assert.Contains("/Linearized", File.ReadAllText(contract.GetAbsoluteFilePath())[..1000]);
    }

    [Fact]
    public async Task AVideoOpensItsMenuWithItsOptionsAndItsClipIsEditedFromIt()
    {
        using var app = await RecordLoadingTests.MediaApp(b => b.Register<IFilesystemItem>((_, _) => throw new NotSupportedException()));
        using var held = await app.OpenNewCase("Smith v Jones");
        Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, RecordLoadingTests.MakeMedia(app))).IsCompleted);
        var video = (await held.Repository.Read(r => r.Select<Audiovisual>())).Single(v => v.Id == "Scene");
        var clip = held.Repository.CreateRecord<Clip>();
        clip.Name = "Intro";
        using (var repo = await held.Repository.OpenReadWrite())
        {
            // The clip is inserted at position 0 under the video's single child, and committed.
            await repo.InsertChild((await video.GetChildren(repo)).Single(), 0, clip);
            await repo.CommitChanges();
        }
        app.Navigation.Answer = dialog =>
        {
            if (dialog is not AddMediaRecordViewModel edit) return null;
            // Accept renames the clip to Opening in the edit dialog and closes it.
            return RecordEditJobsTests.Accept(edit, () => edit.EditRecord!.Name = "Opening");
        };
        var tab = Show<IAudiovisualsTabViewModel>(app);

        var menu = await RightClick(tab, video);
        // The video's menu opens as an audiovisual one with Add to notebook available, before the
        // clip is selected.
        Assert.True(menu.IsAudiovisual && menu.CanAddToNotebook);
        // The user opens the video and right-clicks the clip under its segment.
        await tab.TreeItems.OfType<ITreeRecordViewModel>().First(n => n.Item is Audiovisual a && a.Id == "Scene").ExpandToRecord(clip);
        await Select(tab, clip);
        // The same menu is prepared again for the clip selection, and CanEditClip must then hold.
        Assert.True(menu.PrepareForShow());
        Assert.True(menu.CanEditClip);
        await menu.EditSelectedClip();

        Assert.Equal("Opening", (await held.Repository.Read(r => r.Select<Clip>())).Single().Name);
    }
}
