using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Tests.Core;

/// <summary>
/// Sync &amp; Edit Transcripts with two videos (times set on lines of each, a video moved up or removed, the case saved),
/// its sync-problem rows, and Go To and Find there and in the transcript viewer, each through the call its view's button
/// or box makes, on the case <see cref="AutoSyncJobsTests"/> opens.
/// </summary>
public sealed class TranscriptSyncherJobsTests : IDisposable
{
    readonly AutoSyncJobsTests _sync = new();

    public void Dispose() => _sync.Dispose();

    /// <summary>The syncher with the first three lines set on doe.mp4, then a copy of it, doe-2.mp4, added with 3:10 and 3:11 set on it.</summary>
    async Task<(ICaseContext Held, TranscriptSyncherViewModel Syncher)> TwoVideos()
    {
        var (held, syncher, video) = await _sync.Open(AutoSyncJobsTests.Said, text: AutoSyncJobsTests.TwoPages);
        await AutoSyncJobsTests.SetByHand(syncher);
        await Add(syncher, video, "doe-2.mp4");
        foreach (var (line, at, moves) in new[] { (9, 1.0, true), (10, 2.5, false) })
        {
            // The line clicked moves the preview to the video it is on: 3:10, below 3:3, to doe.mp4; 3:11, below 3:10, stays on
            // doe-2.mp4. Once the preview shows it, the added video is chosen again in the videos box.
            await syncher.Pause();
            syncher.SelectLine(syncher.TranscriptLines[line]);
            if (moves) await ViewActionJobsTests.Until(() => syncher.ActiveCanvas?.ActivePane?.ActiveMedia?.RecordSet.MediaRecord == syncher.Segments[0].Item);
            await Task.Delay(300);
            await syncher.SetSelectedSegment(syncher.Segments[1]);
            // Save enabled again: Add Media's preparation of the video, which renumbers and validates the lines, is over.
            await ViewActionJobsTests.Until(() => syncher.HasLoadedMedia && syncher.Segments[1].IsDurationSet && syncher.CanSave);
            syncher.TimelineModel.Position = TimeSpan.FromSeconds(at);
            await syncher.SetTimecode();
        }
        return (held, syncher);
    }

    /// <summary>Add Media... with a copy of the video named <paramref name="name"/>, then chosen in the videos box.</summary>
    async Task Add(TranscriptSyncherViewModel syncher, string video, string name)
    {
        _sync._navigation.OpenFile = Path.Combine(_sync._app.Folder, name);
        File.Copy(video, _sync._navigation.OpenFile);
        await syncher.AddSegment();
        var added = syncher.Segments[^1];
        for (var i = 0; i < 50 && syncher.SelectedSegment != added; i++)
        {
            await syncher.SetSelectedSegment(added);
            await Task.Delay(100);
        }
    }

    /// <summary>The synced lines the case holds, "page:line=video@start", after the save has dropped the import's placeholder video.</summary>
    async Task<string> Saved(ICaseContext held)
    {
        Assert.True((await _sync._app.Get<MediaTreeMenuJobsTests.GatedDelete>().Run(held)).IsCompleted);
        var videos = await held.Repository.Read(async r => { var all = await r.Select<DepositionSegment>(); await r.LoadAssociatedRecords(all); return all; });
        return string.Join(" ", (await AutoSyncJobsTests.SpokenLines(held)).Where(l => l.IsSynced)
            .Select(l => $"{l.PageLine}={videos.Single(v => v.Limit!.SegmentBarcodeId == l.VideoId).Filename}@{l.VideoStart:0.0}"));
    }

    /// <summary>No message but Add Media's question whether to copy the video into the case.</summary>
    void NoErrors() => Assert.All(_sync._messages, m => Assert.StartsWith("The following media files will be copied", m));

    [Fact]
    public async Task TimesSetOnLinesOfTwoVideosAreSavedOnEachAndAVideoMovedUpKeepsTheLinesOnTheirVideos()
    {
        var (held, syncher) = await TwoVideos();
        using var _held = held;
        await syncher.SaveTranscript();
        NoErrors();
        Assert.Equal("3:1=doe.mp4@0.5 3:2=doe.mp4@2.0 3:3=doe.mp4@3.5 3:10=doe-2.mp4@1.0 3:11=doe-2.mp4@2.5", await Saved(held));

        // A third video, with no lines, moved up between the two; a harmless mistake first: Move Down on the last video.
        await Add(syncher, Path.Combine(_sync._app.Folder, "doe-2.mp4"), "doe-3.mp4");
        await syncher.MoveSelectedSegmentDown();
        await syncher.MoveSelectedSegmentUp();
        await syncher.SaveTranscript();

        NoErrors();
        Assert.Equal(["doe.mp4", "doe-3.mp4", "doe-2.mp4"], syncher.Segments.Select(s => s.Item.Filename));
        Assert.Equal("3:1=doe.mp4@0.5 3:2=doe.mp4@2.0 3:3=doe.mp4@3.5 3:10=doe-2.mp4@1.0 3:11=doe-2.mp4@2.5", await Saved(held));
    }

    [Fact]
    public async Task SavingTheTranscriptKeepsTheFileItReplacesAsABackupBesideIt()
    {
        var (held, syncher, _) = await _sync.Open(AutoSyncJobsTests.Said);
        using var _held = held;
        var path = syncher.SelectedDeposition!.Transcript!.GetAbsoluteFilePath();
        var before = File.ReadAllText(path);
        await AutoSyncJobsTests.SetByHand(syncher);

        await syncher.SaveTranscript();

        NoErrors();
        Assert.Equal(before, File.ReadAllText(Path.ChangeExtension(path, null) + "_backup" + Path.GetExtension(path)));
        Assert.NotEqual(before, File.ReadAllText(path));
    }

    /// <summary>What the sync-problem rows' text blocks show of <paramref name="problem"/>, each along the path its Text binding names.</summary>
    static string[] Row(ITranscriptSyncProblemViewModel problem, [CallerFilePath] string source = "")
    {
        var view = XDocument.Load(Path.Combine(Path.GetDirectoryName(source)!, "../../../004_OblaRo/src/Views/Designations/TranscriptSyncherView.xaml"));
        var rows = view.Descendants().Single(e => (string?)e.Attribute("ItemsSource") == "{Binding SyncProblems}");
        return rows.Descendants().Where(e => e.Name.LocalName == "TextBlock")
            .Select(e => Regex.Match((string?)e.Attribute("Text") ?? "", @"\{Binding ([\w.]+)\}").Groups[1].Value.Split('.', StringSplitOptions.RemoveEmptyEntries)
                .Aggregate((object?)problem, (o, name) => o!.GetType().GetProperty(name)!.GetValue(o))?.ToString() ?? "")
            .ToArray();
    }

    [Fact]
    public async Task TheSecondVideoMovedAboveTheFirstShowsASyncProblemRowWhoseLinesAreSelectedFromIt()
    {
        var (held, syncher) = await TwoVideos();
        using var _held = held;

        await syncher.MoveSelectedSegmentUp();

        NoErrors();
        // The second video's lines come after the first's in the transcript: they are reported out of order.
        var problem = Assert.Single(syncher.SyncProblems);
        Assert.Equal(["Media segment 1 is assigned out of order.", "3:10", "3:11"], Row(problem));
        // The row's last line clicked, as its MouseDown handler selects it.
        syncher.SelectLine(problem.Lines[^1], true);
        Assert.Equal("3:11", Assert.Single(syncher.SelectedTranscriptLines).PageLine);
    }

    [Fact]
    public async Task TheFirstVideoRemovedTakesTheTimesOfItsLinesAwayAndTheSecondKeepsItsOwn()
    {
        var (held, syncher) = await TwoVideos();
        using var _held = held;
        await syncher.SetSelectedSegment(syncher.Segments[0]);

        await syncher.RemoveSelectedSegment();
        await syncher.SaveTranscript();

        NoErrors();
        Assert.Equal("doe-2.mp4", Assert.Single(syncher.Segments).Item.Filename);
        Assert.Equal("3:10=doe-2.mp4@1.0 3:11=doe-2.mp4@2.5", await Saved(held));
    }

    /// <summary>
    /// The member of its view model that <paramref name="view"/>'s code-behind scrolls its grid to when the view model's
    /// transcript raises Navigated.
    /// </summary>
    static string ScrolledTo(string view, [CallerFilePath] string source = "")
    {
        var code = File.ReadAllText(Path.Combine(Path.GetDirectoryName(source)!, "../../../004_OblaRo/src/Views/Designations", view + ".xaml.cs"));
        var handler = Regex.Match(code, @"\.Transcript\.Navigated \+= (\w+);").Groups[1].Value;
        Assert.NotEmpty(handler);
        return Regex.Match(code, $@"void {handler}\(.*?ViewModel\?\.(\w+)", RegexOptions.Singleline).Groups[1].Value;
    }

    /// <summary>Go To page 4, then Find "lease" (the Find box's Enter), each giving the line its view scrolls to when Navigated is raised.</summary>
    static List<string?> GoToAndFind(object model, ITranscriptViewModel transcript, string view)
    {
        var member = model.GetType().GetProperty(ScrolledTo(view))!;
        var scrolledTo = new List<string?>();
        transcript.Navigated += (_, _) => scrolledTo.Add((member.GetValue(model) as ITranscriptLineViewModel)?.PageLine);
        transcript.SelectedPageNumber = 4;
        transcript.GoToSelectedPage();
        transcript.SearchText = "lease";
        transcript.Find();
        // A harmless mistake: a page the transcript doesn't have goes nowhere.
        transcript.SelectedPageNumber = 9;
        transcript.GoToSelectedPage();
        return scrolledTo;
    }

    [Fact]
    public async Task GoToAndFindScrollTheSyncherAndTheTranscriptViewerToTheLineTheyFind()
    {
        var (held, syncher, _) = await _sync.Open(AutoSyncJobsTests.Said, text: AutoSyncJobsTests.TwoPages);
        using var _held = held;
        // Find starts from the grid's top line, which the syncher sets a moment after it loads the lines.
        await ViewActionJobsTests.Until(() => syncher.TranscriptTopLine is not null);

        Assert.Equal(["4:01", "3:01"], GoToAndFind(syncher, syncher.Transcript, "TranscriptSyncherView"));

        var viewer = (TranscriptViewerViewModel)_sync._app.Get<ITranscriptViewerViewModel>();
        viewer.ViewAttached(new object());
        viewer.ViewAppearing();
        viewer.ViewAppeared();
        await ViewActionJobsTests.Until(() => viewer.TranscriptLines.Count == 50);
        Assert.Equal(["4:01", "3:01"], GoToAndFind(viewer, viewer.Transcript, "TranscriptViewerView"));
    }
}
