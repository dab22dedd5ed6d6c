using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Presentation;
using SkiaSharp;
using static OblaRo.Tests.Core.CompositionPlaybackJobsTests;

namespace OblaRo.Tests.Core;

/// <summary>
/// What the presentation display (the program's presentation host, in the Windows program's edition, see
/// <see cref="ViewerCompositionJobsTests"/>) gives the player and the renderer: a published list's designations, their
/// transcript band, and the presentation background.
/// </summary>
[Collection(nameof(RecordLoading))]
public sealed class DesignationDisplayJobsTests
{
    [Fact]
    public async Task AListOfTwoDesignationsOfOneVideoPlaysEachInItsOwnRangeUnderTheDesignationScrollingText()
    {
        var players = new List<Player>();
        var (app, held, scene) = await DesignationApp(players);
        try
        {
            // The list's second designation, line 7:5 of the same video, tuned to 9.6-12.0 s.
            var list = scene.Parent!;
            var depo = Assert.Single(await held.Repository.Read(r => r.Select<Deposition>()));
            Assert.True(depo.TryGetTranscriptLines(out var lines));
            var toolkit = app.Get<ITranscriptToolkit>();
            using (var repo = await held.Repository.OpenReadWrite())
            {
                var second = (Designation)Assert.Single(await toolkit.InsertDesignationScenes(1, list, depo, toolkit.Highlighters[0],
                    lines.Where(l => l.PageLine == new PageLine(7, 5)).ToReadOnly(), repo)).Attachment!;
                second.TuneBegin(TimeSpan.FromSeconds(9.6));
                await repo.Save(second.Limit!);
                await repo.CommitChanges();
            }

            // Published from the media tree: the display plays the list, one designation after the other.
            var publish = new Publish(app.Get<ICommandContext>());
            Assert.True((await publish.Run(new PublishCommandParameter { Records = list.AsReadOnlyArrayOf<IRecord>() }, held)).IsCompleted);
            await ViewActionJobsTests.Until(() => players.Count == 1);
            var player = players[0];

            // The first designation's band: the scrolling text's lines, its current line in the emphasized style.
            var display = app.Get<IPresentationContext>().PresentationHost;
            var band = (Brush.Transcript)display.State.Composition.Root.FindFirstVisual(v => v.Style.Fill is Brush.Transcript)!.Style.Fill!;
            Assert.Equal((3, 1), (band.VisibleLines, band.EmphasizedLines));
            Assert.Equal((Colors.White, Colors.Black, Color.FromRgb(0x7F, 0x7F, 0x7F)), (band.Foreground, band.EmphasizedBackground, band.DimmedForeground));

            // The first plays to its stop before the second starts, and the second plays its own range.
            var (started, stopped) = await Played(player, 0);
            Assert.InRange(started.TotalSeconds, 2.35, 3.0);
            Assert.Equal(6.0, stopped.TotalSeconds, 0.3);
            int from;
            lock (player.Given) from = player.Given.FindIndex(g => g.Call == "Play") + 2;
            (started, stopped) = await Played(player, from);
            Assert.InRange(started.TotalSeconds, 9.55, 10.2);
            Assert.Equal(12.0, stopped.TotalSeconds, 0.3);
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
    public async Task TheDisplayShowsTheBackgroundColourAndImageInItsFitWhilePresentingAndAfterStopPresenting()
    {
        var (app, held) = await ViewerCompositionJobsTests.WindowsApp();
        var presentation = app.Get<IPresentationContext>();
        try
        {
            // Preferences > Presentation: a background colour, and an 800x600 image imported into the library.
            var image = Path.Combine(app.Folder, "Backdrop.png");
            using (var bitmap = new SKBitmap(800, 600))
                File.WriteAllBytes(image, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            var background = app.Get<IAppSettings>().Presentation.Background;
            background.Color = Drawing.Color.FromArgb(255, 0, 0, 128);
            background.ImageFileName = PresentationBackgroundStore.Add(app.Get<IPaths>(), image);
            var page = Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Contract.1")));
            var display = presentation.PresentationHost;
            Visual[] Shown() => [.. display.State.Composition.Root.Children.Where(v => v.IsPresentationBackground() && v.IsVisible)];

            // The page published with each fit: where the display lays the image out.
            var drawn = Id<Visual>.Empty;
            async Task<Extent> Published(PresentationBackgroundFit fit)
            {
                var before = drawn;
                background.Fit = fit;
                var publish = new Publish(app.Get<ICommandContext>());
                Assert.True((await publish.Run(new PublishCommandParameter { Records = page.AsReadOnlyArrayOf<IRecord>() }, held)).IsCompleted);
                await ViewActionJobsTests.Until(() => Shown() is [_, var shown] && (drawn = shown.Id) != before
                    && display.State.Frame.LayoutResults.TryGetValue(drawn, out var layout) && !layout.IsProvisional);
                return display.State.Frame.LayoutResults[drawn].SurfaceBounds;
            }

            Assert.Equal(new Extent(0, 0, 1920, 1080), await Published(PresentationBackgroundFit.Stretch));
            Assert.Equal(new Extent(240, 0, 1440, 1080), await Published(PresentationBackgroundFit.Scale));
            var centred = await Published(PresentationBackgroundFit.Center);
            Assert.Equal(800 / 600f, centred.Width / centred.Height, 0.01f);
            Assert.Equal((960f, 540f), (centred.Center.X, centred.Center.Y));
            Assert.Equal(new Brush.SolidColor(new Color(255, 0, 0, 128)), Shown()[0].Style.Fill);

            await presentation.StopPresenting();
            Assert.Equal(2, Shown().Length);
        }
        finally
        {
            await presentation.StopPresenting();
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }
}
