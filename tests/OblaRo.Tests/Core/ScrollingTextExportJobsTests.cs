using System.Diagnostics;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Graphics;
using OblaRo.IO.Export;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels.IO;
using OblaRo.ViewModels.Presentation;
using SkiaSharp;
using static OblaRo.Tests.Core.CompositionPlaybackJobsTests;

namespace OblaRo.Tests.Core;

/// <summary>
/// A designation list's scrolling text as the presentation display draws it while the designation plays, and as Export
/// Video writes it with "Include scrolling text", on the Windows program's composition path (see
/// <see cref="CompositionPlaybackJobsTests"/>); the written video's frames read back with ffmpeg.
/// </summary>
[Collection(nameof(RecordLoading))]
public sealed class ScrollingTextExportJobsTests
{
    sealed class ExportVideo(Func<ICaseContext, IVideoExportViewModel> models, Func<ExportSettings, ICaseContext, IExportContext> contexts, ICommandContext context)
        : VideoExportCommand(models, contexts, context)
    {
        public Task<CommandResult> Run(IRecord record, ICaseContext held) => ExecuteOverride(new RecordCommandParameter { Records = record.AsReadOnlyArrayOf() }, held, new ExecutionStatus());
    }

    /// <summary>
    /// The band's three rows (the line before the current one, the current one, the one after): 'w' for white text, 'g'
    /// for grey text, ' ' for none. Of a three-line designation, " wg" has its first line current, "gwg" its second and
    /// "gw " its third.
    /// </summary>
    static string Rows(SKBitmap frame, Extent band) => string.Concat(Enumerable.Range(0, 3).Select(row =>
    {
        var lit = Enumerable.Range((int)(band.Top + row * band.Height / 3) + 4, (int)(band.Height / 3) - 8)
            .SelectMany(y => Enumerable.Range((int)band.Left, (int)band.Width).Select(x => frame.GetPixel(x, y).Red)).ToList();
        return lit.Count(r => r > 200) > 50 ? 'w' : lit.Count(r => r > 60) > 50 ? 'g' : ' ';
    }));

    [Fact]
    public async Task ADesignationListExportedWithScrollingTextMovesItsBandWithTheVideoAsThePresentationDisplayDoes()
    {
        // A list of 7:1-7:3, played from 2.4 s to 8.0 s of the video; 7:2 is current from 4.0 s and 7:3 from 6.0 s.
        var players = new List<Player>();
        var (app, held, scene) = await DesignationApp(players, 1, 3,
            addToShell: shell => shell.RegisterType<ImageExportAnnotationJobsTests.BackgroundHost>().As<IBackgroundPresentationHost>());
        var list = scene.Parent!;
        try
        {
            // Published, the display's band moves as the video plays: each frame read at 2.9, 4.9 and 6.9 s of the video.
            var publish = new Publish(app.Get<ICommandContext>());
            Assert.True((await publish.Run(new PublishCommandParameter { Records = list.AsReadOnlyArrayOf<IRecord>() }, held)).IsCompleted);
            var display = app.Get<IPresentationContext>().PresentationHost;
            var band = default(Extent);
            var shown = new List<string>();
            foreach (var at in new[] { 2.9, 4.9, 6.9 })
            {
                await ViewActionJobsTests.Until(() => display.State is { Composition.MediaClockDriver: { } driver } state
                    && state.Frame.RenderInfo.Clocks?.Clocks.FirstOrDefault(c => c.Key == driver) is { } clock && clock.Position.TotalSeconds >= at);
                var state = display.State;
                band = state.Frame.LayoutResults[state.Composition.Root.FindFirstVisual(v => v.Key == SemanticKeys.TranscriptBand())!.Id].SurfaceBounds;
                using var raster = await display.Capture(RasterEncoding.Png);
                using var frame = SKBitmap.Decode(raster.Stream);
                shown.Add(Rows(frame, band));
            }
            Assert.Equal([" wg", "gwg", "gw "], shown);
            await app.Get<IPresentationContext>().StopPresenting();

            // Export Video with "Include scrolling text" ticked: a 1920x1080 video of the designation, its band the
            // display's, read at 0.5, 2.5 and 4.5 s (2.9, 4.9 and 6.9 s of the video).
            app.Navigation.Answer = dialog => dialog is VideoExportViewModel export ? RecordEditJobsTests.Accept(export, () => export.IncludeScrollingText = true) : null;
            var command = new ExportVideo(app.Get<Func<ICaseContext, IVideoExportViewModel>>(), app.Get<Func<ExportSettings, ICaseContext, IExportContext>>(), app.Get<ICommandContext>());
            Assert.True((await command.Run(list, held)).IsCompleted);
            var video = Assert.Single(Directory.GetFiles(held.CasePaths.ExportsFolder));
            var written = new[] { "0.5", "2.5", "4.5" }.Select(at =>
            {
                using var ffmpeg = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", $"-v error -ss {at} -i \"{video}\" -frames:v 1 -c:v png -f image2pipe -")
                    { RedirectStandardOutput = true })!;
                using var png = new MemoryStream();
                ffmpeg.StandardOutput.BaseStream.CopyTo(png);
                using var frame = SKBitmap.Decode(png.ToArray());
                Assert.Equal((1920, 1080), (frame.Width, frame.Height));
                return Rows(frame, band);
            }).ToArray();
            Assert.Equal([" wg", "gwg", "gw "], written);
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
