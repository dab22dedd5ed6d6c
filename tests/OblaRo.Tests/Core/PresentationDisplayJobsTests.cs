using System.Diagnostics;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Devices;
using OblaRo.Graphics;
using OblaRo.Graphics.Media.Transcripts;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Tests.Core;

/// <summary>
/// What the presentation display is given on the Windows program's composition path (its edition, see
/// <see cref="ViewerCompositionJobsTests"/>): a designation list published as text and scrolled, a media script
/// presented with auto-advance off and on, and a timeline presented.
/// </summary>
[Collection(nameof(RecordLoading))]
public sealed class PresentationDisplayJobsTests
{
    sealed class PublishAsText(ITranscriptToolkit t, ICommandContext c) : PublishAsTextCommand(t, c)
    {
        public Task<CommandResult> Run(IPublishCommandParameter p, ICaseContext held) => ExecuteOverride(p, held, new ExecutionStatus());
    }

    sealed class ScrollDown(ICommandContext c) : ScrollTextDownCommand(c)
    {
        public bool CanRun(IPresentationViewModel v, ICaseContext held) => CanExecuteOverride(v, held);
        public Task<CommandResult> Run(IPresentationViewModel v, ICaseContext held) => ExecuteOverride(v, held, new ExecutionStatus());
    }

    static Brush.Transcript? Published(IPresentationViewModel display) =>
        display.ContentHost.State.Composition.Root.FindFirstVisual(v => v.IsTranscriptText())?.Style.Fill as Brush.Transcript;

    [Fact]
    public async Task ADesignationListPublishedAsTextShowsItsCurrentLineInTheEmphasizedColoursAndScrollsDownToItsLastLine()
    {
        var (app, held) = await ViewerCompositionJobsTests.WindowsApp();
        try
        {
            var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held);
            var list = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 1), new PageLine(7, 25));
            var context = app.Get<ICommandContext>();
            // The presentation display's view model, as the program makes one for the projector it finds.
            var display = app.Get<Func<IDisplay, IPresentationDisplayViewModel>>()(new Display { Name = "Projector", PixelBounds = new(0, 0, 1920, 1080) });
            var scroll = new ScrollDown(context);
            // A harmless mistake: Scroll Text Down with nothing published is not offered.
            Assert.False(scroll.CanRun(display, held));

            var publish = new PublishAsText(app.Get<ITranscriptToolkit>(), context);
            Assert.True((await publish.Run(new PublishCommandParameter { Records = list.AsReadOnlyArrayOf<IRecord>() }, held)).IsCompleted);
            await ViewActionJobsTests.Until(() => Published(display) is not null);

            // The current line: the emphasized text colour (white) on the emphasized background (black); the others in the text colour.
            var settings = app.Get<IAppSettings>().Presentation.TranscriptTextSettings;
            var text = Published(display)!;
            Assert.Equal(Colors.White, text.Foreground);
            Assert.Equal(Colors.Black, text.EmphasizedBackground);
            Assert.Equal(settings.TextStyle.Fill!.PredominantColor!.Value.ToObsidian(), text.DimmedForeground);
            Assert.True(TranscriptContentStore.TryGet(text.ContentId, text.Revision, out var content));
            Assert.Equal(25, content.Lines.Length);

            // Scroll Text Down moves the text by the step size, in lines, until the last line is the current one.
            var step = settings.ScrollingTextStepSize / (settings.TextStyle.Format.FontSize * settings.LineSpacing * 1.29f);
            Assert.True(scroll.CanRun(display, held));
            Assert.True((await scroll.Run(display, held)).IsCompleted);
            await ViewActionJobsTests.Until(() => Published(display)!.ManualLineOffset > 0f);
            Assert.Equal(step, Published(display)!.ManualLineOffset!.Value, 0.001f);
            for (var i = 0; i < 40 && Published(display)!.ManualLineOffset < 24f; i++)
            {
                var before = display.ContentHost.State.Composition;
                Assert.True((await scroll.Run(display, held)).IsCompleted);
                await ViewActionJobsTests.Until(() => display.ContentHost.State.Composition != before);
            }
            Assert.Equal(24f, Published(display)!.ManualLineOffset);
        }
        finally
        {
            await app.Get<IPresentationContext>().StopPresenting();
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }

    /// <summary>A media script of the contract's two pages and the photo, made as dropping them on it makes one: each scene with
    /// the media bar preferences' auto-advance and wait time of a second.</summary>
    static Task<MediaScript> MediaScript(CoreApp app, ICaseContext held, bool autoAdvance)
    {
        var settings = app.Get<IAppSettings>();
        (settings.MediaBar.MediaScriptAutoAdvanceDefault, settings.MediaBar.MediaScriptWaitTimeDefault) = (autoAdvance, TimeSpan.FromSeconds(1));
        return ScriptImportJobsTests.Case.Script<MediaScript, MediaScene>(held, (autoAdvance ? "MS2" : "MS1", "Opening"), (scene, media) =>
        {
            scene.Attachment = media;
            scene.SetDefaults(settings);
        }, "Contract.1", "Contract.2", "Photo.1");
    }

    static async Task Publish(CoreApp app, ICaseContext held, IRecord script) =>
        Assert.True((await new CompositionPlaybackJobsTests.Publish(app.Get<ICommandContext>())
            .Run(new PublishCommandParameter { Records = script.AsReadOnlyArrayOf<IRecord>() }, held)).IsCompleted);

    [Fact]
    public async Task AMediaScriptWithAutoAdvanceOffStaysOnItsSceneAfterItsWaitAndWithItOnShowsEachSceneForItsWait()
    {
        var (app, held) = await ViewerCompositionJobsTests.WindowsApp();
        try
        {
            var prez = app.Get<IPresentationContext>();
            await Publish(app, held, await MediaScript(app, held, autoAdvance: false));

            // Auto-advance off: the first page's second ends and it holds there, on screen, well past its wait.
            var holding = TimeSpan.Zero;
            await ViewActionJobsTests.Until(() => prez.TryGetPresentationSceneHold(out holding, out _) && holding >= TimeSpan.FromSeconds(0.6));
            Assert.Equal(0, prez.PresentationSceneIndex);

            // Auto-advance on: each scene is shown for its second before the next comes.
            await prez.StopPresenting();
            var entered = new List<(int Index, long At)>();
            prez.PresentationSceneChanged += (_, _) => { lock (entered) entered.Add((prez.PresentationSceneIndex, Stopwatch.GetTimestamp())); };
            await Publish(app, held, await MediaScript(app, held, autoAdvance: true));
            await ViewActionJobsTests.Until(() => { lock (entered) return entered.Any(e => e.Index == 2); });
            long At(int index) { lock (entered) return entered.First(e => e.Index == index).At; }
            Assert.True(Stopwatch.GetElapsedTime(At(0), At(1)) >= TimeSpan.FromSeconds(0.95), $"{Stopwatch.GetElapsedTime(At(0), At(1))}");
            Assert.True(Stopwatch.GetElapsedTime(At(1), At(2)) >= TimeSpan.FromSeconds(0.95), $"{Stopwatch.GetElapsedTime(At(1), At(2))}");
        }
        finally
        {
            await app.Get<IPresentationContext>().StopPresenting();
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }

    [Fact]
    public async Task APresentedTimelineShowsItsBandWithItsEventsTitles()
    {
        var (app, held) = await ViewerCompositionJobsTests.WindowsApp();
        try
        {
            // Preferences, Advanced: Timelines switched on. Two dated, titled events, a page and the photo.
            await app.Get<IOblaRoContext>().Startup();
            var settings = app.Get<IAppSettings>();
            settings.General.FeatureFlags = new[] { "Timelines" }.AsReadOnlyArray();
            Assert.True(Globals.HasFeature_Timelines);
            var events = new Dictionary<string, (string Title, DateTime On)>
            {
                ["Contract.1"] = ("Contract signed", new DateTime(2023, 3, 1)),
                ["Photo.1"] = ("Site visited", new DateTime(2023, 6, 15)),
            };
            var timeline = await ScriptImportJobsTests.Case.Script<TimelineScript, TimelineScene>(held, ("TL1", "Events"), (scene, media) =>
            {
                scene.Attachment = media;
                scene.SetDefaults(settings);
                var (title, on) = events[media.Barcode];
                (scene.GetAttributes().Title, scene.GetAttributes().DateRange) = (title, new DateTimeRange(on, on));
            }, "Contract.1", "Photo.1");

            await Publish(app, held, timeline);

            // The presentation display shows the band beneath the event's page, with both events' titles.
            var host = app.Get<IPresentationContext>().PresentationHost;
            string[] Titles() => [.. host.State.Composition.Root.Children.Where(v => v.IsTimelineBand())
                .SelectMany(b => b.FindVisuals(v => v.Geometry is Geometry.TextBoundary)).Select(v => ((Geometry.TextBoundary)v.Geometry).Text)];
            await ViewActionJobsTests.Until(() => Titles().Length > 0 && host.State.Composition.Root.FindFirstVisual(v => v.IsMedia()) is not null);
            Assert.Contains("Contract signed", Titles());
            Assert.Contains("Site visited", Titles());
        }
        finally
        {
            await app.Get<IPresentationContext>().StopPresenting();
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }
}
