using System.Diagnostics;
using System.Reflection;
using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Tests.Media;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Tests.Core;

/// <summary>
/// ProSync's auto-sync of a transcript to its spoken video, behind the licence gate (the transcript imported as
/// ImportCommand imports it there) and the ProSync activation gate (which holds: the billing stand-in activates no
/// deposition), from Sync &amp; Edit Transcripts: the media added, the lines selected and Start pressed. The aligner's
/// programs are the build's stand-ins in the install folder's aligner/, ffmpeg the system's. On the same case, a
/// transcript synced by hand in Sync &amp; Edit Transcripts, designation lists made in the transcript viewer, and
/// the sync status list's history, each through the call its view's button makes.
/// </summary>
public sealed class AutoSyncJobsTests : IDisposable
{
    /// <summary>
    /// The shell's navigation with its message dialogs (configured by their callers or not) and a presentation that is
    /// not showing, which also answers the open-file dialog with <see cref="OpenFile"/>.
    /// </summary>
    public class Navigation : UpdateJobsTests.MessageNavigation
    {
        public string? OpenFile;

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name == nameof(INavigationService.ShowOpenFileDialog)
            ? Task.FromResult(new FileDialogResult(true, [OpenFile!]))
            : method.Name == nameof(INavigationService.CreateMessageDialog) && args![0] is null ? Messages!()
            : method.Name is "get_Presentation" or "get_MediaBar" ? DispatchProxy.Create(method.ReturnType, typeof(CoreApp.Quiet)) : base.Invoke(method, args);
    }

    internal static readonly string[] Said = ["the witness signed the lease in march", "she paid the rent on time every month"];
    /// <summary>A transcript of pages 3 and 4, 25 lines each, its first two lines those said in the video.</summary>
    internal static readonly IEnumerable<string> TwoPages = new[] { 3, 4 }.SelectMany(page => new[] { (page == 4 ? "\f" : "") + $"                    Page {page}" }
        .Concat(Enumerable.Range(1, 25).Select(line => $"{line,2}      A.   " + (page == 3 && line <= 2 ? Said[line - 1] : $"line {line} of page {page}"))));
    internal readonly Navigation _navigation = (Navigation)DispatchProxy.Create(typeof(INavigationService), typeof(Navigation));
    internal readonly CoreApp _app;
    internal readonly List<string> _messages = [];

    public AutoSyncJobsTests()
    {
        _app = new CoreApp(builder =>
        {
            builder.Register(new[] { typeof(FFprobe).Assembly }.AsReadOnlyArray());
            builder.RegisterType<FFmpegTests.ShellMediaProvider>().As<IMediaProvider>().As<IDrawingProvider>().As<IDocumentProvider>()
                .As<IAudiovisualProvider>().SingleInstance();
            foreach (var absent in new[] { typeof(IImageablePdfPage), typeof(IImageablePdfDocument), typeof(IWordDocument), typeof(Presentation.Composition.IBackgroundPresentationHost) })
                builder.Register<object>(_ => throw new NotSupportedException(absent.Name)).As(absent).PreserveExistingDefaults();
            // The syncher's canvas draws on screen: here it is absent.
            foreach (var absent in new[] { typeof(Drawing.ICanvasRenderer), typeof(Presentation.Composition.IPresentationHost) })
                builder.Register(_ => DispatchProxy.Create(absent, typeof(Examples.McpHost.ConsoleShell.Absent))).As(absent).ExternallyOwned();
            builder.RegisterInstance((INavigationService)_navigation).ExternallyOwned();
            builder.RegisterType<DiagnosticsDialogJobsTests.ShellClipboard>().As<IClipboard>().SingleInstance();
            // The segments a save drops are deleted as the command's own steps, behind its licence gate.
            builder.RegisterType<MediaTreeMenuJobsTests.GatedDelete>().As<OblaRo.Commands.IDeleteRecordsCommand>().AsSelf().SingleInstance();
        });
        _navigation.Messages = _app.Get<Func<IMessageBoxViewModel>>();
        // The install folder: the build's folders (the aligner's among them), and the system's ffmpeg in ffmpeg/.
        var install = Path.Combine(_app.Folder, "install");
        Directory.CreateDirectory(Path.Combine(install, "ffmpeg"));
        foreach (var folder in Directory.GetDirectories(AppContext.BaseDirectory))
            Directory.CreateSymbolicLink(Path.Combine(install, Path.GetFileName(folder)), folder);
        foreach (var program in new[] { "ffmpeg", "ffprobe" })
            File.CreateSymbolicLink(Path.Combine(install, "ffmpeg", program), "/usr/bin/" + program);
        ((Paths)_app.Get<IPaths>()).InstallFolder = install;
        Directory.CreateDirectory(_app.Get<IPaths>().LogFolder);
    }

    public void Dispose() => _app.Dispose();

    static void Run(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardError = true })!;
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, errors);
    }

    /// <summary>
    /// A case with a transcript of the lines said (16 lines a page), or the text given, imported, its lines spoken in an
    /// MP4 in the case's video folder (in one breath, or the given recording of them), and the syncher open on it with that
    /// video added as its media.
    /// </summary>
    internal async Task<(ICaseContext Held, TranscriptSyncherViewModel Syncher, string Video)> Open(string[] said, string? speech = null, IEnumerable<string>? text = null)
    {
        await _app.Get<IAppSettings>().LoadDefaults();
        _navigation.Answer = dialog => dialog is IEditTranscriptInfoViewModel info
            ? (info.IsNonDepoTranscript = false, info.DeponentFirstName = "John", info.DeponentLastName = "Doe", DialogResult.Yes).Item4
            : dialog is IMessageBoxViewModel message ? Shown(message) : null;
        DialogResult Shown(IMessageBoxViewModel message) { _messages.Add(message.Message); return DialogResult.Ok; }
        var held = await _app.OpenNewCase("Smith v Jones");
        Assert.Empty(_messages);
        var transcript = Path.Combine(_app.Folder, "doe.txt");
        File.WriteAllLines(transcript, text ?? said.Select((text, i) => $"{3 + i / 16}:{i % 16 + 1}      A.   {text}"));
        var import = _app.Get<Func<ImportSettings, ICaseContext, IImportContext>>()(_app.Get<IAppSettings>().Import.Clone(true), held);
        var status = new ExecutionStatus();
        await import.Import(import.CreateImports(ImportFormat.Transcripts, new[] { transcript }.AsReadOnlyArray(), null), status);
        Assert.False(status.HasErrors, string.Join("; ", status.Exceptions));

        var video = Path.Combine(held.CasePaths.GetAbsoluteFolderPath(CaseFolder.SynchedVideos), "doe.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(video)!);
        if (speech is null)
            Run("/usr/bin/espeak-ng", $"-w \"{speech = Path.Combine(_app.Folder, "doe.wav")}\" \"{string.Join(". ", said)}.\"");
        Run("/usr/bin/ffmpeg", $"-v error -y -f lavfi -i color=size=320x240:rate=25 -i \"{speech}\" -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"{video}\"");

        var syncher = (TranscriptSyncherViewModel)_app.Get<Func<ICaseContext, ITranscriptSyncherViewModel>>()(held);
        var depo = Assert.Single(await held.Repository.Read(r => r.Select<Deposition>()));
        await syncher.SetDeposition(depo);
        _navigation.OpenFile = video;
        await syncher.AddSegment();
        return (held, syncher, video);
    }

    internal static async Task<List<TranscriptLine>> SpokenLines(ICaseContext held)
    {
        var depo = Assert.Single(await held.Repository.Read(r => r.Select<Deposition>()));
        Assert.True(depo.TryGetTranscriptLines(out var lines));
        return lines.Where(line => line.Text.Length > 0).ToList();
    }

    [Fact]
    public async Task StartSyncingTheSelectedLinesSavesThemWithTheirTimesInTheVideo()
    {
        var (held, syncher, _) = await Open(Said);
        using var _held = held;
        var autoSync = (AutoSyncViewModel)syncher.AutoSyncModel;
        // The activation gate holds: the transcript is offered the store, and the try begins behind it.
        await autoSync.Refresh();
        Assert.Equal(AutoSyncStatus.ReadyForActivation, autoSync.Status);

        syncher.SelectedTranscriptLines.SetItems(syncher.TranscriptLines.ToReadOnly());
        await autoSync.StartSyncSelected();

        var lines = await SpokenLines(held);
        Assert.All(lines, line => Assert.True(line.IsSynced && line.VideoStart < line.VideoStop, $"{line.PageLine} {line.VideoStart}-{line.VideoStop}"));
        Assert.All(lines.Zip(lines.Skip(1)), pair => Assert.True(pair.First.VideoStop <= pair.Second.VideoStart));
        Assert.InRange(lines[^1].VideoStop, 2, 6);
    }

    /// <summary>
    /// A recording of 86 s over two pages, five of the aligner's 20 s chunks: each line is spoken alone, after a second
    /// of silence, so it is known where each begins.
    /// </summary>
    [Fact]
    public async Task ARecordingLongerThanAChunkHasEachLineSyncedWhereItIsSpoken()
    {
        string[] said = ["please state your full name for the record", "my name is john doe", "where do you live",
            "i live on the north side of town", "how long have you lived there", "about twelve years now",
            "do you know the defendant", "yes we worked together at the bank", "when did you first meet him",
            "in the summer after i finished school", "did you sign the lease", "i signed it in march",
            "who else was in the room", "his brother and a lawyer from the city", "what did the lawyer tell you",
            "that the rent was due on the first of each month", "did you pay the rent on time", "every month until the fire",
            "tell us about the fire", "it started in the kitchen late at night", "was anyone hurt",
            "no but the whole floor was lost", "what happened after that", "we moved out and asked for our money back",
            "did they pay you back", "only half of it", "did you call the police", "yes the next morning",
            "what did they find", "a candle left on the table", "whose candle was it", "i do not know"];
        var speech = Path.Combine(_app.Folder, "doe.wav");
        var pcm = new List<byte>();
        var starts = new List<double>();
        foreach (var line in said)
        {
            Run("/usr/bin/espeak-ng", $"-w \"{speech}\" \"{line}\"");
            pcm.AddRange(new byte[2 * 22050]);
            starts.Add(pcm.Count / 2 / 22050.0);
            pcm.AddRange(File.ReadAllBytes(speech)[44..]);
        }

        File.WriteAllBytes(speech + ".raw", pcm.ToArray());
        Run("/usr/bin/ffmpeg", $"-v error -y -f s16le -ar 22050 -ac 1 -i \"{speech}.raw\" \"{speech}\"");
        var (held, syncher, _) = await Open(said, speech);
        using var _held = held;

        syncher.SelectedTranscriptLines.SetItems(syncher.TranscriptLines.ToReadOnly());
        await ((AutoSyncViewModel)syncher.AutoSyncModel).StartSyncSelected();

        var lines = await SpokenLines(held);
        Assert.Equal(said.Length, lines.Count);
        Assert.All(lines.Zip(starts), pair => Assert.True(pair.First.IsSynced && Math.Abs(pair.First.VideoStart - pair.Second) <= 5,
            $"{pair.First.PageLine} at {pair.First.VideoStart:0.0} s, spoken at {pair.Second:0.0} s"));
        Assert.All(lines.Zip(lines.Skip(1)), pair => Assert.True(pair.First.VideoStop <= pair.Second.VideoStart));
    }

    [Fact]
    public async Task AVideoMovedAwayAfterItWasAddedStopsTheSyncWithAWarning()
    {
        var (held, syncher, video) = await Open(Said);
        using var _held = held;
        File.Move(video, video + ".moved");

        syncher.SelectedTranscriptLines.SetItems(syncher.TranscriptLines.ToReadOnly());
        await ((AutoSyncViewModel)syncher.AutoSyncModel).StartSyncSelected();

        Assert.Equal("Media not found:" + Str.Nl2 + video, Assert.Single(_messages));
        Assert.DoesNotContain(await SpokenLines(held), line => line.IsSynced);
    }

    [Fact]
    public async Task TheProSyncQueuesTranscriptFilterStillHoldsAfterATranscriptIsAddedToTheQueue()
    {
        var (held, _, _) = await Open(Said);
        using var _held = held;
        var queue = (ProSyncQueueViewModel)_app.Get<Func<ICaseContext, IProSyncQueueViewModel>>()(held);
        queue.ViewAttached(new object());
        queue.ViewAppearing();
        queue.ViewAppeared();
        await ViewActionJobsTests.Until(() => queue.Depositions.Count == 1);
        var depo = queue.Depositions[0].Value;
        queue.DepositionFilter = "Roe";
        Assert.Empty(queue.Depositions);

        // Added as an import adds the transcripts it made: the option list is rebuilt.
        await queue.AddDeposition(depo);

        Assert.Empty(queue.Depositions);
        queue.ResetFilters();
        Assert.Equal(depo, Assert.Single(queue.Depositions).Value);
    }

    [Fact]
    public async Task ProSyncSettingsTheUserChangedAreKeptWhenTheirViewIsHiddenAndShownAgain()
    {
        var (held, syncher, _) = await Open(Said);
        using var _held = held;
        var status = (TranscriptSyncStatusViewModel)_app.Get<ITranscriptSyncStatusViewModel>();
        var autoSync = (AutoSyncViewModel)syncher.AutoSyncModel;
        foreach (var (view, settings) in new (ViewModelBase, IAutoSyncSettingsViewModel)[] { (status, status.SettingsModel), (autoSync, autoSync.SettingsModel) })
        {
            view.ViewAttached(new object());
            view.ViewAppearing();
            view.ViewAppeared();
            Assert.Equal(40, settings.GetSettings().MfccCount);
            ((AutoSyncSettingsViewModel)settings).IsTranscriptionSearchBeginEnabled = true;

            view.ViewDisappearing();
            view.ViewDisappeared();
            view.ViewAppearing();
            view.ViewAppeared();

            Assert.True(settings.GetSettings().IsTranscriptionSearchBeginEnabled);
        }
    }

    /// <summary>The first three lines' times set by hand: the playhead moved to each time, the line chosen, Set Timecode.</summary>
    internal static async Task SetByHand(TranscriptSyncherViewModel syncher)
    {
        await ViewActionJobsTests.Until(() => syncher.HasLoadedMedia && syncher.SelectedSegment!.IsDurationSet);
        foreach (var (line, at) in new[] { (0, 0.5), (1, 2.0), (2, 3.5) })
        {
            syncher.TimelineModel.Position = TimeSpan.FromSeconds(at);
            syncher.SelectLine(syncher.TranscriptLines[line]);
            await syncher.SetTimecode();
        }
    }

    internal static string Times(IEnumerable<TranscriptLine> lines) => string.Join(" ", lines.Take(4).Select(l => $"{l.PageLine}={(l.IsSynced ? $"{l.VideoStart:0.0}" : "-")}"));

    [Fact]
    public async Task TimesSetByHandAreSavedAndReadBackWhenTheCaseIsReopened()
    {
        var (held, syncher, _) = await Open(Said, text: TwoPages);
        await SetByHand(syncher);
        await syncher.SaveTranscript();
        // The save drops the import's placeholder segment for the video.
        Assert.True((await _app.Get<MediaTreeMenuJobsTests.GatedDelete>().Run(held)).IsCompleted);
        var cases = _app.Get<ICaseProvider>();
        var folder = held.CasePaths.CaseFolder;
        held.Dispose();
        await cases.CloseCase();
        Assert.True(await cases.OpenCase(folder, ExecutionStatus.None));
        Assert.True(cases.TryHold(out var reopened));
        using var _reopened = reopened;

        var again = (TranscriptSyncherViewModel)_app.Get<Func<ICaseContext, ITranscriptSyncherViewModel>>()(reopened);
        await again.SetDeposition(Assert.Single(await reopened.Repository.Read(r => r.Select<Deposition>())));
        Assert.Equal("3:1=0.5 3:2=2.0 3:3=3.5 3:4=-", Times(again.TranscriptLines.Select(l => l.Item)));
        Assert.Equal("doe.mp4", Assert.Single(again.Segments).Item.Filename);
        // Save pressed with no change made saves the same.
        await again.SaveTranscript();
        Assert.Empty(_messages);
        Assert.Equal("3:1=0.5 3:2=2.0 3:3=3.5 3:4=-", Times(await SpokenLines(reopened)));
    }

    [Fact]
    public async Task TimecodesAreShiftedAndASegmentIsAddedAndRemoved()
    {
        var (held, syncher, video) = await Open(Said, text: TwoPages);
        using var _held = held;
        await SetByHand(syncher);
        _navigation.Answer = dialog => dialog is ITimecodeOffsetPromptDialogViewModel offset ? (offset.OffsetValue = TimeSpan.FromSeconds(0.3), DialogResult.Yes).Item2
            : dialog is IMessageBoxViewModel ? DialogResult.Yes : null;
        syncher.SelectedTranscriptLines.SetItems(syncher.TranscriptLines.Take(3).ToReadOnly());

        await syncher.ShiftTimecodes();
        _navigation.OpenFile = Path.Combine(_app.Folder, "doe-2.mp4");
        File.Copy(video, _navigation.OpenFile);
        await syncher.AddSegment();
        Assert.Equal(["doe.mp4", "doe-2.mp4"], syncher.Segments.Select(s => s.Item.Filename));
        // The lines selected for the shift move the preview to their segment a moment later: the click is made again until it holds.
        for (var i = 0; i < 50 && syncher.SelectedSegment != syncher.Segments[1]; i++)
        {
            await syncher.SetSelectedSegment(syncher.Segments[1]);
            await Task.Delay(100);
        }
        await syncher.RemoveSelectedSegment();
        await syncher.SaveTranscript();

        Assert.Equal("doe.mp4", Assert.Single(syncher.Segments).Item.Filename);
        Assert.Equal("3:1=0.8 3:2=2.3 3:3=3.8 3:4=-", Times(await SpokenLines(held)));
    }

    [Fact]
    public async Task TimesSetBeforeEditTextAreSavedWithTheEditedText()
    {
        var (held, syncher, _) = await Open(Said, text: TwoPages);
        using var _held = held;
        await SetByHand(syncher);
        // Edit Text before saving: the user replaces a line's text in the dialog and saves the changes.
        _navigation.Answer = dialog => dialog is EditTranscriptTextViewModel edit ? RecordEditJobsTests.Accept(edit, () =>
        {
            (edit.Transcript.SearchText, edit.Transcript.ReplaceText) = ("line 4 of page 3", "line four of page 3");
            edit.Find();
            edit.ReplaceAndFindNext();
        }) : null;

        await syncher.EditText();
        await syncher.SaveTranscript();

        var lines = await SpokenLines(held);
        Assert.Equal("line four of page 3", lines[3].Text);
        Assert.Equal("3:1=0.5 3:2=2.0 3:3=3.5 3:4=-", Times(lines));
    }

    [Fact]
    public async Task AfterAVideoIsMovedUpEachLineIsSavedOnTheVideoItWasSyncedTo()
    {
        var (held, syncher, video) = await Open(Said, text: TwoPages);
        using var _held = held;
        await SetByHand(syncher);
        _navigation.OpenFile = Path.Combine(_app.Folder, "doe-2.mp4");
        File.Copy(video, _navigation.OpenFile);
        await syncher.AddSegment();
        // The second video selected, a moment later as above, and moved up.
        for (var i = 0; i < 50 && syncher.SelectedSegment != syncher.Segments[1]; i++)
        {
            await syncher.SetSelectedSegment(syncher.Segments[1]);
            await Task.Delay(100);
        }

        await syncher.MoveSelectedSegmentUp();
        // A harmless mistake: Move Up pressed again on the video now at the top changes nothing.
        await syncher.MoveSelectedSegmentUp();
        await syncher.SaveTranscript();
        Assert.True((await _app.Get<MediaTreeMenuJobsTests.GatedDelete>().Run(held)).IsCompleted);

        Assert.Equal(["doe-2.mp4", "doe.mp4"], syncher.Segments.Select(s => s.Item.Filename));
        var videos = await held.Repository.Read(async r => { var all = await r.Select<DepositionSegment>(); await r.LoadAssociatedRecords(all); return all; });
        var lines = await SpokenLines(held);
        Assert.All(lines.Take(3), line => Assert.Equal("doe.mp4", videos.Single(v => v.Limit!.SegmentBarcodeId == line.VideoId).Filename));
        Assert.Equal("3:1=0.5 3:2=2.0 3:3=3.5 3:4=-", Times(lines));
    }

    [Fact]
    public async Task ASelectionInTheTranscriptViewerMakesAListAnotherIsInsertedBelowAndSplitAndACitationIsCopied()
    {
        var (held, _, _) = await Open(Said, text: TwoPages);
        using var _held = held;
        var viewer = (TranscriptViewerViewModel)_app.Get<ITranscriptViewerViewModel>();
        viewer.ViewAttached(new object());
        viewer.ViewAppearing();
        viewer.ViewAppeared();
        await ViewActionJobsTests.Until(() => viewer.TranscriptLines.Count == 50);
        var lines = viewer.TranscriptLines.ToReadOnly();

        viewer.SelectedTranscriptLines.SetItems(lines.Skip(1).Take(2).ToReadOnly());
        await viewer.CreateDesignationListFromSelection();
        viewer.SelectedTranscriptLines.SetItems(lines.Skip(24).Take(4).ToReadOnly());
        await viewer.InsertSelectionBelow();
        viewer.SelectedTranscriptLines.SetItems(lines[26]);
        await viewer.SplitBeforeSelection();
        viewer.SelectedTranscriptLines.SetItems(lines.Skip(1).Take(2).ToReadOnly());
        viewer.CopyCitation();

        var list = Assert.Single(await held.Repository.Read(async r =>
        {
            var all = await r.Select<DesignationScript>();
            await r.LoadChildren(all.ToReadOnlyWhereOfType<IParentRecord>());
            await r.LoadAssociatedRecords(all[0].Children.ReadOnly);
            return all;
        }));
        Assert.Equal(["3:2-3:3", "3:25-4:1", "4:2-4:3"], list.Children.ReadOnly.Select(s => ((Designation)s.Attachment!).Limit!.PageLineRange.ToString()));
        Assert.EndsWith(" Dep. Tr. 3:2-3:3", ((DiagnosticsDialogJobsTests.ShellClipboard)_app.Get<IClipboard>()).Text);
    }

    [Fact]
    public async Task TheSyncStatusListLoadsAndDeletesADepositionsHistory()
    {
        var (held, syncher, _) = await Open(Said);
        using var _held = held;
        // Synced twice, the transcript keeps the first sync in its history.
        var autoSync = (AutoSyncViewModel)syncher.AutoSyncModel;
        await autoSync.Refresh();
        for (var i = 0; i < 2; i++)
        {
            syncher.SelectedTranscriptLines.SetItems(syncher.TranscriptLines.ToReadOnly());
            await autoSync.StartSyncSelected();
        }
        var status = (TranscriptSyncStatusViewModel)_app.Get<ITranscriptSyncStatusViewModel>();
        status.ViewAttached(new object());
        status.ViewAppearing();
        status.ViewAppeared();
        await ViewActionJobsTests.Until(() => status.Depositions.Count == 1);
        status.SelectedDepositions.SetItems(status.Depositions[0]);

        await status.LoadHistoryForSelected();
        Assert.Single(status.Depositions[0].SyncHistory!);
        await status.DeleteHistoryForSelected();

        Assert.Empty(status.Depositions[0].SyncHistory!);
        await status.LoadHistoryForSelected();
        Assert.Empty(status.Depositions[0].SyncHistory!);
    }
}
