using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Graphics;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Presentation;
using SkiaSharp;

namespace OblaRo.Tests.Core;

/// <summary>
/// What the presentation display draws, read from its pixels, while a presented designation's link shows a document: the
/// video (its picture lime green, see <see cref="CompositionPlaybackJobsTests.Player"/>) over the document, where
/// <see cref="DesignationLinkedLayoutJobsTests"/> lays them out.
/// </summary>
[Collection(nameof(RecordLoading))]
public sealed class DesignationLinkedOrderJobsTests
{
    [Fact]
    public async Task WhileALinkedDocumentShowsTheVideosPictureIsDrawnWholeOverIt()
    {
        var players = new List<CompositionPlaybackJobsTests.Player>();
        var (app, held, scene) = await CompositionPlaybackJobsTests.DesignationApp(players, 3, 8, 6.0);
        try
        {
            // A white 16:9 image added to the case; the designation 7:3-7:8 (6-18 s) links it at 7:5 (10 s), the contract's
            // letter page at 7:6 (12 s), neither split screen, and clears the link at 7:7 (14 s).
            var folder = Directory.CreateDirectory(Path.Combine(app.Folder, "wide")).FullName;
            using (var bitmap = new SKBitmap(1600, 900))
            {
                bitmap.Erase(SKColors.White);
                File.WriteAllBytes(Path.Combine(folder, "Wide.png"), bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }
            Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, folder)).IsCompleted);
            var wide = Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Wide.1")));
            var page = Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Contract.1")));
            var toolkit = app.Get<ITranscriptToolkit>();
            using (var repo = await held.Repository.OpenReadWrite())
            {
                var designation = Assert.Single(await repo.Select<Designation>());
                var lines = designation.GetDesignationLines();
                foreach (var (line, linked) in new[] { (5, wide), (6, page) })
                    await toolkit.InsertLink(designation, lines.First(l => l.PageLine == new PageLine(7, line)), linked, false, false, false, false, null, repo);
                await toolkit.InsertClearLink(designation, lines.First(l => l.PageLine == new PageLine(7, 7)), null, repo);
                await repo.CommitChanges();
            }
            await ViewActionJobsTests.Until(() => ((Designation)scene.Attachment!).ChildCount == 3);

            // The list published from the media tree; at 8, 11, 13 and 16 s on the designation's clock, the display's
            // frame: every point of the video's picture (a 9x9 grid, 4 px in) lime, and where a document shows, a point
            // of it near its left edge white. While a document shows the picture lies within the video's box, otherwise
            // it fills the area above the band.
            var display = app.Get<IPresentationContext>().PresentationHost;
            async Task Published(Extent box)
            {
                var publish = new CompositionPlaybackJobsTests.Publish(app.Get<ICommandContext>());
                Assert.True((await publish.Run(new PublishCommandParameter { Records = scene.Parent!.AsReadOnlyArrayOf<IRecord>() }, held)).IsCompleted);
                foreach (var at in new[] { 8.0, 11, 13, 16 })
                {
                    double Clock() => display.State is { Composition.MediaClockDriver: { } driver } state
                        && state.Frame.RenderInfo.Clocks?.Clocks.FirstOrDefault(c => c.Key == driver) is { } clock ? clock.Position.TotalSeconds : 0;
                    await ViewActionJobsTests.Until(() => Clock() is var now && now >= at && now < at + 0.5);
                    var pass = display.Stats.Total;
                    await ViewActionJobsTests.Until(() => display.Stats.Total > pass + 1);
                    using var raster = await display.Capture(RasterEncoding.Png);
                    using var drawn = SKBitmap.Decode(raster.Stream);
                    Assert.InRange(Clock(), at, at + 1);
                    var frame = display.State.Frame;
                    Extent Box(Visual? shown) => frame.LayoutResults[shown!.FindFirstVisual(v => v.IsMedia())!.Id].SurfaceBounds;
                    var picture = Box(frame.Root.FindFirstVisual(v => v.Key.Head == SemanticKeys.Heads.DesignationVideo));
                    var band = frame.LayoutResults[frame.Root.FindFirstVisual(v => v.Key.Head == SemanticKeys.Heads.TranscriptBand)!.Id].SurfaceBounds;
                    var documents = frame.Root.FindVisuals(v => v.IsLinkedDocument() && v.IsVisible).ToList();
                    Assert.Equal(at is > 10 and < 14 ? 1 : 0, documents.Count);
                    for (var i = 0; i < 81; i++)
                        Assert.Equal(SKColors.Lime, drawn.GetPixel((int)(picture.Left + 4 + i % 9 * (picture.Width - 8) / 8), (int)(picture.Top + 4 + i / 9 * (picture.Height - 8) / 8)));
                    if (documents is [var document] && Box(document) is var shown)
                    {
                        Assert.Equal(SKColors.White, drawn.GetPixel((int)(shown.Left + shown.Width / 20), (int)(shown.Top + shown.Height / 2)));
                        Assert.True(picture.Left >= box.Left - 3 && picture.Top >= box.Top - 3 && picture.Right <= box.Right + 3 && picture.Bottom <= box.Bottom + 3, $"{picture}");
                    }
                    else
                        Assert.True(Math.Abs(picture.Top) < 4 && Math.Abs(picture.Bottom - band.Top) < 4, $"{picture}");
                }
            }

            // The defaults, the video an eighth of the screen at the top left; then Quarter Screen at the bottom right.
            await Published(new Extent(0, 0, 480, 270));
            await app.Get<IPresentationContext>().StopPresenting();
            app.Get<IAppSettings>().Designations.VideoSize = VideoSizePreset.QuarterScreen;
            app.Get<IAppSettings>().Designations.VideoPosition = VideoPositionPreset.BottomRight;
            await Published(new Extent(960, 351, 960, 540));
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
