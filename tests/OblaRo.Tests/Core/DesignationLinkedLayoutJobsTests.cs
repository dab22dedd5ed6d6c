using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Graphics;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Tests.Core;

/// <summary>
/// Where the presentation display lays a presented designation's video and its linked page out while the page shows (see
/// <see cref="DesignationLinkJobsTests"/>).
/// </summary>
[Collection(nameof(RecordLoading))]
public sealed class DesignationLinkedLayoutJobsTests
{
    [Fact]
    public async Task WhileALinkedPageShowsTheVideoTakesTheLinkedMediaSizeAndPositionAndThePageTheAreaAboveTheBand()
    {
        var players = new List<CompositionPlaybackJobsTests.Player>();
        // The designation 7:3-7:8, 6-18 s: a link at 7:5 (10 s) to the contract's first page, a split-screen link to it at
        // 7:6 (12 s) and a clear link at 7:7 (14 s), as the Add Link dialog saves them.
        var (app, held, scene) = await CompositionPlaybackJobsTests.DesignationApp(players, 3, 8, 6.0);
        try
        {
            var page = Assert.IsType<Page>(Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Contract.1"))));
            var toolkit = app.Get<ITranscriptToolkit>();
            using (var repo = await held.Repository.OpenReadWrite())
            {
                var designation = Assert.Single(await repo.Select<Designation>());
                var lines = designation.GetDesignationLines();
                await toolkit.InsertLink(designation, lines.First(l => l.PageLine == new PageLine(7, 5)), page, false, false, false, false, null, repo);
                await toolkit.InsertLink(designation, lines.First(l => l.PageLine == new PageLine(7, 6)), page, false, false, false, true, null, repo);
                await toolkit.InsertClearLink(designation, lines.First(l => l.PageLine == new PageLine(7, 7)), null, repo);
                await repo.CommitChanges();
            }
            await ViewActionJobsTests.Until(() => ((Designation)scene.Attachment!).ChildCount == 3);

            // The list published from the media tree; the video's, the shown page's and the band's boxes on the 1920x1080
            // display, frame by frame as the designation's clock goes by.
            var seen = new List<(double At, Extent Video, Extent? Page, Extent Band)>();
            var played = Id<Visual>.Empty;
            async Task Published()
            {
                seen.Clear();
                var publish = new CompositionPlaybackJobsTests.Publish(app.Get<ICommandContext>());
                Assert.True((await publish.Run(new PublishCommandParameter { Records = scene.Parent!.AsReadOnlyArrayOf<IRecord>() }, held)).IsCompleted);
                bool Sample(double until)
                {
                    var state = app.Get<IPresentationContext>().PresentationHost.State;
                    var frame = state.Frame;
                    if (state.Composition.MediaClockDriver is not { } driver || frame.RenderInfo.Clocks?.Clocks.FirstOrDefault(c => c.Key == driver) is not { } clock
                        || frame.Root.FindFirstVisual(v => v.Key.Head == SemanticKeys.Heads.DesignationVideo) is not { } video || video.Id == played
                        || frame.Root.FindFirstVisual(v => v.Key.Head == SemanticKeys.Heads.TranscriptBand) is not { } band
                        || !frame.LayoutResults.TryGetValue(video.Id, out var shown) || !frame.LayoutResults.TryGetValue(band.Id, out var under))
                        return false;
                    var pages = frame.Root.FindVisuals(v => v.Key == SemanticKeys.LinkedDocument(page.Barcode) && v.IsVisible).ToList();
                    seen.Add((clock.Position.TotalSeconds, shown.SurfaceBounds, pages.Count == 1 && pages[0].FindFirstVisual(v => v.Key == SemanticKeys.LinkedPanes(page.Barcode))
                        is { } linked && frame.LayoutResults.TryGetValue(linked.Id, out var drawn) ? drawn.SurfaceBounds : null, under.SurfaceBounds));
                    return clock.Position.TotalSeconds >= until;
                }
                foreach (var at in new[] { 7, 11, 13, 15 })
                    await ViewActionJobsTests.Until(() => Sample(at));
                foreach (var at in new[] { 7, 11, 13, 15 })
                    Assert.Contains(seen, s => Math.Abs(s.At - at) < 0.9);
                played = app.Get<IPresentationContext>().PresentationHost.State.Frame.Root.FindFirstVisual(v => v.Key.Head == SemanticKeys.Heads.DesignationVideo)!.Id;
            }
            List<(double At, Extent Video, Extent? Page, Extent Band)> During(double from, double to) =>
                [.. seen.Where(s => s.At > from + 0.05 && s.At < to - 0.05)];

            // The defaults: an eighth of the screen at the top left while the page shows, the page filling the area above
            // the band, in split screen right of the video; before the link and after the clear link, the video fills the
            // area above the band and no page shows (each within the pane's border, which insets the video by under 3 px).
            await Published();
            var band = seen[0].Band;
            Assert.Equal((0f, 1920f, 1080f), (band.Left, band.Width, band.Bottom));
            Assert.All(During(10, 14), s => Near(new Extent(0, 0, 480, 270), s.Video));
            Assert.All(During(10, 12), s => Near(new Extent(0, 0, 1920, band.Top), s.Page));
            Assert.All(During(12, 14), s => Near(new Extent(480, 0, 1440, band.Top), s.Page));
            Assert.All([.. During(0, 10), .. During(14, 99)], s => Near(new Extent(0, 0, 1920, band.Top), s.Video));
            Assert.All([.. During(0, 10), .. During(14, 99)], s => Assert.Null(s.Page));

            // Stop Presenting, and Video position with linked media set to top right: the video at the top right, the split
            // page left of it.
            await app.Get<IPresentationContext>().StopPresenting();
            app.Get<IAppSettings>().Designations.VideoPosition = VideoPositionPreset.TopRight;
            await Published();
            Assert.All(During(10, 14), s => Near(new Extent(1440, 0, 480, 270), s.Video));
            Assert.All(During(12, 14), s => Near(new Extent(0, 0, 1440, band.Top), s.Page));

            static void Near(Extent expected, Extent? shown) => Assert.True(shown is { } e && new[]
                { e.Left - expected.Left, e.Top - expected.Top, e.Right - expected.Right, e.Bottom - expected.Bottom }.All(d => Math.Abs(d) < 3),
                $"{shown} is not {expected}");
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
