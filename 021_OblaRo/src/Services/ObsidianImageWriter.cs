/*
 * Renders a media record as an image, either as one raster saved to a file or as a slide of
 * separately trimmed layers. Both paths hold the case context and then call Prepare. Prepare
 * composes the record, measures the label bands, sizes the canvas from the settings and wraps the
 * composition in the decorator's layout. The rasterizer is created on first use and reused by
 * later calls until disposal.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Text;
using OblaRo.IO.Export;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Spatial;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Services;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImageWriter))]
public class ObsidianImageWriter : ServiceBase, IImageWriter
{
    private readonly Func<IMediaContentRasterizer> _rasterizerFactory;
    private readonly IRasterTrimmer _trimmer;
    private readonly ImageExportDecorator _decorator;
    /// <summary>
    /// Stays null until the Rasterizer property first runs the factory; DisposeAsyncCore disposes
    /// it and sets it back to null.
    /// </summary>
    private IMediaContentRasterizer? _rasterizer;

    public ObsidianImageWriter(Func<IMediaContentRasterizer> rasterizerFactory, ITextMeasurer textMeasurer,
        IRasterTrimmer trimmer, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        _rasterizerFactory = rasterizerFactory; _trimmer = trimmer;
        _decorator = new(textMeasurer);
    }

    /// <summary>
    /// With an empty aspect, Prepare takes the crop-to-content branch, so the image fits the
    /// content's bounds.
    /// </summary>
    public static ImageWriterSettings DefaultSettings()
    {
        var settings = new ImageWriterSettings();
        settings.SetDefaults();
        settings.Labels = ReadOnlyArray<LabelField>.Empty;
        settings.BackgroundColor = Drawing.Colors.Transparent;
        settings.Aspect = Aspect.Empty;
        return settings;
    }

    public Task Write(IMediaRecord record, string path, IExecutionStatus status) => Write(record, path, DefaultSettings(), status);

    public async Task Write(IMediaRecord record, string path, ImageWriterSettings settings, IExecutionStatus status)
    {
        // If the case context cannot be held, the call is treated as cancelled; leaving the using
        // block releases the hold after the file is written.
        if (!OblaRoContext.Case.TryHold(out var caseContext)) throw new OperationCanceledException();
        using (caseContext)
        {
            using var raster = await Render(record, settings, caseContext, status);
            var directory = Path.GetDirectoryName(path);
            // A bare file name gives no directory, so nothing is created and the path is used as
            // given.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            // Rewinds seekable streams so the copy starts at the first byte; a non-seekable stream
            // is copied from its current position.
            if (raster.Stream.CanSeek) raster.Stream.Position = 0;
            await raster.Stream.CopyToAsync(file, status.CancellationToken);
        }
    }

    public async Task<ImageSlide> RenderLayers(IMediaRecord record, ImageWriterSettings settings, IExecutionStatus status)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext)) throw new OperationCanceledException();
        using (caseContext) return await RenderLayers(record, settings, caseContext, status);
    }

    public async Task<Raster> Render(IMediaRecord record, ImageWriterSettings settings, ICaseContext caseContext, IExecutionStatus status)
    {
        var (composition, options) = await Prepare(record, settings, caseContext, status);
        return (await Rasterizer.RenderComposition(composition, options, status)).Raster;
    }

    public async Task<ImageSlide> RenderLayers(IMediaRecord record, ImageWriterSettings settings, ICaseContext caseContext, IExecutionStatus status)
    {
        var (composition, options) = await Prepare(record, settings, caseContext, status);
        // Width is height times the aspect ratio, rounded: 792 at 16:9 gives 1408; a height of 0
        // gives a 0×0 canvas.
        var canvas = new SizeI(options.PixelHeight > 0 ? (int)System.MathF.Round(options.PixelHeight * options.Aspect.Ratio) : 0, options.PixelHeight);
        var title = string.IsNullOrWhiteSpace(((ICaseRecord)record).Name) ? record.Barcode : record.Barcode + " " + ((ICaseRecord)record).Name;
        var layers = ImmutableArray.CreateBuilder<ImageSlideLayer>();
        // Playable content is rendered once as a single "Scene" layer instead of one render per
        // planned layer.
        if (ImageLayerPlanner.HasPlayableContent(composition))
        {
            var rendered = await Rasterizer.RenderComposition(composition, options, status);
            using var raster = rendered.Raster;
            // When Trim returns null the layer is dropped, so the slide can end up with no layers.
            if (_trimmer.Trim(rendered.Raster) is { } content) layers.Add(new ImageSlideLayer("Scene", ImageLayerRole.Other, content.Png, content.Bounds));
            return new ImageSlide(title, canvas, layers.ToImmutable());
        }
        foreach (var layer in ImageLayerPlanner.Plan(composition))
        {
            // Checked before each layer's render, so cancellation stops the loop between layers.
            status.ThrowIfCancellationRequested();
            var rendered = await Rasterizer.RenderComposition(layer.Build(), options, status);
            using var raster = rendered.Raster;
            if (_trimmer.Trim(rendered.Raster) is { } content) layers.Add(new ImageSlideLayer(layer.Name, layer.Role, content.Png, content.Bounds));
        }
        return new ImageSlide(title, canvas, layers.ToImmutable());
    }

    internal async Task<(Composition Composition, MediaRasterizeOptions Options)> Prepare(IMediaRecord record, ImageWriterSettings settings, ICaseContext caseContext, IExecutionStatus status)
    {
        var rasterizer = Rasterizer;
        var composition = await rasterizer.Compose(record, caseContext.Repository);
        if (composition == Composition.Empty) throw new InvalidOperationException($"'{record.Barcode}' has nothing to show.");
        // Output height is Scale × 792, rounded, with a floor of 1; a scale of 1.5 gives 1188.
        var height = Math.Max(1, (int)System.MathF.Round(settings.Scale * 792));
        var labels = _decorator.MeasureLabels(record, settings.Labels, settings.LabelColor, caseContext.CaseName);
        var (top, bottom) = ImageExportDecorator.BandHeights(labels);
        // Label bands come out of the output height: 1188 with bands of 60 and 40 leaves 1088,
        // never less than 1.
        var contentHeight = Math.Max(1, height - top - bottom);
        var background = Background(settings);
        ImageExportLayout layout;
        if (settings.Aspect.IsEmpty)
        {
            // A throwaway 16:9 crop-to-content render only measures the content bounds; its raster
            // is disposed at once.
            var trimmed = await rasterizer.RenderComposition(composition, new MediaRasterizeOptions { PixelHeight = contentHeight, Aspect = Aspect.Ratio16x9, CropToContent = true }, status);
            trimmed.Raster.Dispose();
            var bounds = trimmed.ContentBounds;
            var canvas = new SizeI(Math.Max(1, bounds.Width), Math.Max(1, bounds.Height) + top + bottom);
            // Shifting the untrimmed canvas by -X and (top - Y) puts the content's top-left corner
            // at (0, top), just under the top label band.
            layout = new ImageExportLayout(canvas, new Extent(-bounds.X, top - bounds.Y, trimmed.CanvasSize.Width, trimmed.CanvasSize.Height), top, bottom, background, labels);
        }
        else
        {
            var canvas = new SizeI(Math.Max(1, (int)System.MathF.Round(height * settings.Aspect.Ratio)), height);
            var inset = contentHeight * settings.Aspect.Ratio;
            // The content area is centered horizontally: at height 1000 and ratio 1.5 the canvas
            // is 1500 wide, so 900 of content height gives 1350 and a left offset of 75.
            layout = new ImageExportLayout(canvas, new Extent((canvas.Width - inset) / 2f, top, inset, contentHeight), top, bottom, background, labels);
        }
        // The layout already fixes the canvas, so the final render does no cropping and takes its
        // aspect from the canvas size.
        return (_decorator.Apply(composition, layout), new MediaRasterizeOptions
        {
            PixelHeight = layout.Canvas.Height,
            Aspect = new Aspect(layout.Canvas.Width, layout.Canvas.Height),
            CropToContent = false,
            ShowPresentationBackground = settings.UsePresentationBackground
        });
    }

    internal static OblaRo.Graphics.Color? Background(ImageWriterSettings settings)
    {
        // Null means no explicit fill, either because the presentation background is shown or
        // because the chosen color is fully transparent.
        if (settings.UsePresentationBackground || settings.BackgroundColor.A == 0) return null;
        return settings.BackgroundColor.ToObsidian();
    }

    private IMediaContentRasterizer Rasterizer => _rasterizer ??= _rasterizerFactory();

    protected override async ValueTask DisposeAsyncCore()
    {
        await base.DisposeAsyncCore();
        // The field is cleared before Dispose, so a later Rasterizer access builds a new instance
        // instead of reusing the disposed one.
        if (_rasterizer is { } rasterizer) { _rasterizer = null; rasterizer.Dispose(); }
    }
}
