using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels.IO;
using OblaRo.ViewModels.Presentation;
using SkiaSharp;
using static OblaRo.Tests.Core.CompositionPlaybackJobsTests;

namespace OblaRo.Tests.Core;

/// <summary>
/// The presentation background under what is presented, read from the pixels the renderer draws: the presentation
/// display, the viewer and Image Export, in the Windows program's edition (see <see cref="ViewerCompositionJobsTests"/>).
/// </summary>
[Collection(nameof(RecordLoading))]
public sealed class BackgroundUnderlayJobsTests
{
    /// <summary>The middle row's colours: at the left edge, just left of the letter page centred at full height, and in its margin.</summary>
    static SKColor[] Row(Stream png)
    {
        using var bitmap = SKBitmap.Decode(png);
        float half = bitmap.Width / 2f, h = bitmap.Height;
        return [.. new[] { 2, half - 0.42f * h, half - 0.35f * h }.Select(x => bitmap.GetPixel((int)x, bitmap.Height / 2))];
    }

    [Fact]
    public async Task APageIsDrawnOverTheBackgroundColourAndImageOnTheDisplayInTheViewerAndInImageExport()
    {
        var (app, held) = await ViewerCompositionJobsTests.WindowsApp(shell => shell.RegisterType<ImageExportAnnotationJobsTests.BackgroundHost>().As<IBackgroundPresentationHost>());
        var presentation = app.Get<IPresentationContext>();
        try
        {
            // Preferences > Presentation: colour #204020, a red 800x600 image scaled to fit, shown in the viewer when any media is shown.
            var image = Path.Combine(app.Folder, "Backdrop.png");
            using (var bitmap = new SKBitmap(800, 600))
            {
                bitmap.Erase(SKColors.Red);
                File.WriteAllBytes(image, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }
            var background = app.Get<IAppSettings>().Presentation.Background;
            background.Color = Drawing.Color.FromArgb(255, 0x20, 0x40, 0x20);
            background.ImageFileName = PresentationBackgroundStore.Add(app.Get<IPaths>(), image);
            background.ViewerMode = PresentationBackgroundViewerMode.WhenAnyMediaShown;
            SKColor[] expected = [new(0x20, 0x40, 0x20), SKColors.Red, SKColors.White];
            var page = Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Contract.1")));

            // What a host draws once its page and background are laid out and loaded.
            async Task<SKColor[]> Drawn(IPresentationHost host)
            {
                await ViewActionJobsTests.Until(() => host.State is { ContentReady: true } state
                    && state.Composition.Root.FindVisuals(v => v.IsMedia() || v.IsPresentationBackground()) is { Count: 3 } shown
                    && shown.All(v => state.Frame.LayoutResults.TryGetValue(v.Id, out var layout) && !layout.IsProvisional));
                var pass = host.Stats.Total;
                await ViewActionJobsTests.Until(() => host.Stats.Total > pass + 1);
                using var raster = await host.RenderTarget.EncodeAsImage();
                return Row(raster.Stream);
            }

            // Published: the presentation display.
            var publish = new Publish(app.Get<ICommandContext>());
            Assert.True((await publish.Run(new PublishCommandParameter { Records = page.AsReadOnlyArrayOf<IRecord>() }, held)).IsCompleted);
            Assert.Equal(expected, await Drawn(presentation.PresentationHost));

            // Presenting stopped, the page clicked in the media tree: the viewer.
            await presentation.StopPresenting();
            await ViewerCompositionJobsTests.ShowFromMediaTree(app, page);
            Assert.Equal(expected, await Drawn(presentation.Viewer.ContentHost));

            // Image Export of the page, its background "Presentation background".
            app.Navigation.Answer = dialog => dialog is ImageExportViewModel export ? RecordEditJobsTests.Accept(export, () => export.UsePresentationBackground = true) : null;
            var command = new ExportJobsTests.ExportImages(app.Get<Func<ICaseContext, IImageExportViewModel>>(), app.Get<Func<ExportSettings, ICaseContext, IExportContext>>(), app.Get<IMediaProvider>(), app.Get<ICommandContext>());
            Assert.True((await command.Run(new RecordCommandParameter { Records = page.AsReadOnlyArrayOf<IRecord>() }, held)).IsCompleted);
            using var png = File.OpenRead(Assert.Single(Directory.GetFiles(held.CasePaths.ExportsFolder)));
            Assert.Equal(expected, Row(png));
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
