using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Tests.Core;

/// <summary>Copy and paste in the media trees, as the tree's keys and its right-click menu's items start them on the tree.</summary>
[Collection(nameof(MediaTreeMenuJobs))]
public sealed class MediaTreeCopyPasteJobsTests
{
    /// <summary>The tab with the shell's clipboard.</summary>
    private static Task<(CoreApp App, ICaseContext Held, T Tab)> OpenTab<T>() where T : IMediaTreeViewModel =>
        MediaTreeMenuJobsTests.OpenTab<T>(b => b.RegisterType<DiagnosticsDialogJobsTests.ShellClipboard>().As<IClipboard>().SingleInstance());

    /// <summary>The user opens the tree down to the record and selects it; the tree's menu opens on it as the user right-clicks.</summary>
    private static async Task Open(IMediaTreeViewModel tab, ICaseRecord under, ICaseRecord record)
    {
        await tab.Reload(true);
        await ViewActionJobsTests.Until(() => tab.TreeItems.ReadOnly.Any(n => n.Item?.IsEquivalent(under) == true));
        await tab.TreeItems.OfType<ITreeRecordViewModel>().First(n => n.Item?.IsEquivalent(under) == true).ExpandToRecord(record);
        await MediaTreeMenuJobsTests.Select(tab, record);
        Assert.True(tab.ContextualMenuModel!.PrepareForShow());
    }

    [Fact]
    public async Task AListFiledInOneNotebookIsCopiedAndPastedIntoAnotherButNothingIsPastedBeforeACopy()
    {
        var (app, held, tab) = await OpenTab<INotebooksTabViewModel>();
        using var _ = app;
        using var __ = held;
        var (trial, openings, script) = (held.Repository.CreateRecord<Notebook>(), held.Repository.CreateRecord<Notebook>(), held.Repository.CreateRecord<MediaScript>());
        (trial.Name, openings.Name, script.Id, script.Name) = ("Trial", "Openings", "MS1", "Opening statement");
        await held.Repository.Write(async w =>
        {
            await w.Save(script);
            await w.InsertRootNotebooks(-1, new[] { trial, openings }.AsReadOnlyArray());
            await w.InsertNotebooks(script.AsReadOnlyArrayOf<ICaseRecord>(), trial);
        });
        var entry = (await MediaTreeMenuJobsTests.Notebooks(held)).Single(n => n.Name == "Trial").Children.Single();

        // Ctrl+V on a notebook with nothing copied pastes nothing.
        await MediaTreeMenuJobsTests.Select(tab, openings);
        Assert.False(tab.CanPaste);
        await tab.PasteIntoSelection();
        Assert.Equal(0, (await MediaTreeMenuJobsTests.Notebooks(held)).Single(n => n.Name == "Openings").ChildCount);

        // Copy on the list's entry in Trial, Paste on Openings.
        await Open(tab, trial, entry);
        await tab.CopySelected();
        await Open(tab, openings, openings);
        Assert.True(tab.CanPaste);
        await tab.PasteIntoSelection();

        var notebooks = await MediaTreeMenuJobsTests.Notebooks(held);
        var copy = Assert.Single(notebooks.Single(n => n.Name == "Openings").Children);
        Assert.True(copy.Attachment?.IsEquivalent(script));
        Assert.Single(notebooks.Single(n => n.Name == "Trial").Children);
    }

    [Fact]
    public async Task ADesignationCopiedInItsListIsPastedAfterTheSelectedOne()
    {
        var (app, held, tab) = await OpenTab<IDesignationsTabViewModel>();
        using var _ = app;
        using var __ = held;
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        var script = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        var toolkit = app.Get<ITranscriptToolkit>();
        using (var repo = await held.Repository.OpenReadWrite())
        {
            await toolkit.InsertDesignationScenes(1, script, depo, toolkit.Highlighters[0], lines.Where(l => l.PageLine.Page == 7 && l.PageLine.Line is >= 10 and <= 12).ToReadOnly(), repo);
            await repo.CommitChanges();
        }
        var scenes = await held.Repository.Read(r => r.Select<DesignationScene>(new RecordRange { Order = RecordOrder.ByDisplayOrder() }));

        // Copy on the list's second designation, then Paste after on its first.
        await Open(tab, script, scenes[1]);
        await tab.CopySelected();
        await Open(tab, script, scenes[0]);
        Assert.True(tab.CanPasteAfterSelection);
        await tab.PasteAfterSelection();

        // The pasted scene is a scene of its own showing the copied designation.
        var list = await held.Repository.Read(async r =>
        {
            var all = await r.Select<DesignationScene>(new RecordRange { Order = RecordOrder.ByDisplayOrder() });
            await r.LoadAssociatedRecords(all);
            return all;
        });
        Assert.Equal(["7:3-7:5", "7:10-7:12", "7:10-7:12"], list.Select(s => ((Designation)s.Attachment!).Limit!.PageLineRange.ToString()));
        Assert.Equal(3, list.Select(s => s.PrimaryKey).Distinct().Count());
    }
}
