/*
 * Captures compositions through CaptureCompositionHost. The first test uses a Target and a
 * Recorder that write the keys of the drawn visuals as text lines in place of pixels. The second
 * test uses SkiaHost, which draws real pixels with Skia. In the first, MediaContext gives the
 * BindingContext's SessionRegistry an image rasterizer that reports every image as 1600×1200. The
 * image scene is captured repeatedly until its content is ready, and the final capture and layout
 * are then checked. In the second, a PNG is decoded and its pixels are checked for what was drawn.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Threading;

using static OblaRo.Tests.Graphics.SceneFrames;

namespace OblaRo.Tests.Graphics;

public class CaptureHostTests
{
    /// <summary>
    /// A FrameContext with nothing added, built by Target.BeginFrame for each frame.
    /// </summary>
    sealed class Context(FrameRenderInfo info, IBindingContext bindings) : FrameContext(info, bindings);

    /// <summary>Writes the keys of the visuals it was given, one a line, as the captured "image".</summary>
    sealed class Target : IRenderTarget<Context>
    {
        /// <summary>
        /// Cleared and refilled on every render, so the encoded "image" lists only the last frame.
        /// </summary>
        public readonly List<string> Drawn = [];

        public event EventHandler? ResolutionChanged;
        public SizeI Resolution => new(1920, 1080);
        public Context BeginFrame(FrameRenderInfo renderInfo, IBindingContext bindingContext) => new(renderInfo, bindingContext);

        /// <summary>
        /// The raster's stream is Drawn joined with '\n' and encoded as UTF-8, with the target's
        /// 1920×1080 resolution.
        /// </summary>
        public Task<Raster> EncodeAsImage(RasterEncoding encoding = RasterEncoding.Png, CancellationToken ct = default) =>
            Task.FromResult(new Raster
            {
                Stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(string.Join('\n', Drawn))),
                Resolution = Resolution,
                Encoding = encoding,
            });

        public void Dispose() => ResolutionChanged = null;
    }

    /// <summary>Draws nothing: records which visuals would be drawn, as a renderer marks them.</summary>
    sealed class Recorder() : Renderer<Context>(SynchronousDispatcher.Default)
    {
        public override IRenderedFrame Render(IRenderFrame frame, IRenderTarget<Context> target, Context renderContext)
        {
            // Render works only with a Target. It returns the frame it was given as the rendered
            // frame.
            var drawn = ((Target)target).Drawn;
            drawn.Clear();
            SceneFrames.Record(frame.Root, frame, renderContext, drawn);
            return frame;
        }
    }

    sealed class Host(Target target, IBindingContext bindings)
        : CaptureCompositionHost<Context>(() => target, new Recorder(), new NonInteractiveController(), bindings);

    sealed class Images : IImageRasterizer
    {
        /// <summary>
        /// Every path rasterizes to an empty stream at 1600×1200. The stream overload throws
        /// NotSupportedException.
        /// </summary>
        public Raster Rasterize(string inputPath, SizeI? maxResolution = null) =>
            new() { Stream = new MemoryStream(), Resolution = new SizeI(1600, 1200), Encoding = RasterEncoding.Png };
        public Raster Rasterize(Stream input, SizeI? maxResolution = null) => throw new NotSupportedException();
        public bool CanHandle(string imagePath) => true;
        public bool CanHandle(Stream input) => true;
        public SizeI GetSize(string imagePath) => new(1600, 1200);
        public SizeI GetSize(Stream input) => new(1600, 1200);
    }

    sealed class MediaContext : IMediaSessionContext
    {
        public Raster CreateImage(Color color, SizeI size) => new() { Stream = new MemoryStream(), Resolution = size };
        public SizeI GetNearestMediaResolution(SizeI pixelSize) => new(1080);
        public IAudiovisualSessionPlayer CreatePlayer() => throw new NotSupportedException();
        public IExecutionStatus CreateLoadStatus(string title, string message, Task completion) => ExecutionStatus.None;
        public string PreparePath(string path) => path;
        public IImageRasterizer ImageRasterizer { get; } = new Images();
        public IPdfRasterizer PdfRasterizer => throw new NotSupportedException();
        public IModelLoader ModelLoader => throw new NotSupportedException();
        public IHeicRasterizer HeicRasterizer => throw new NotSupportedException();
        public ITiffRasterizer TiffRasterizer => throw new NotSupportedException();
    }

    [Fact]
    public async Task CapturingAnImageSceneLaysTheImageOutOnceItHasLoaded()
    {
        var image = new MediaDescriptor.Image("/exhibits/photo.jpg");
        // The key comes from the image descriptor. The Content geometry and brush take the loaded
        // image, and the proportional, centred fit decides its box.
        var picture = new Visual
        {
            Id = Id<Visual>.NextId(),
            Key = SemanticKey.Create("media", image.ToString()),
            Layout = new Layout.Fit { ScaleMode = ScaleMode.Proportional, HorizontalAlign = HorizontalAlign.Center, VerticalAlign = VerticalAlign.Middle },
            Geometry = new Geometry.Content(),
            Style = new Style { Fill = new Brush.Content() },
        };
        var composition = new OblaRo.Graphics.Composition.Composition { Root = SceneFrames.Root(picture) };
        var target = new Target();
        await using var bindings = new BindingContext(new SessionRegistry(new MediaContext()));
        using var host = new Host(target, bindings);

        host.Attach(composition);
        // The image loads asynchronously. Up to 50 captures, 20 ms apart, are taken and disposed
        // until ContentReady, and then a final capture is checked.
        for (var attempt = 0; attempt < 50 && !host.State.ContentReady; attempt++)
        {
            using var _ = await host.Capture(RasterEncoding.Png);
            await Task.Delay(20);
        }
        using var raster = await host.Capture(RasterEncoding.Png);

        Assert.True(host.State.ContentFinal);
        Assert.Empty(host.State.MediaFaults);
        // The captured text must include the picture's key, meaning the picture was drawn.
        Assert.Contains(picture.Key.Value, new StreamReader(raster.Stream).ReadToEnd().Split('\n'));
        // A 4:3 picture fitted into 1920x1080 is 1440 wide and centred.
        var bounds = host.State.Frame.GetLayout(picture.Id).SurfaceBounds;
        // 1600×1200 scaled by 1080/1200 = 0.9 gives 1440×1080. The spare (1920 − 1440) / 2 = 240
        // on each side puts the left edge at 240.
        Assert.Equal(240, bounds.Left, 0.5f);
        Assert.Equal(1440, bounds.Width, 0.5f);
        Assert.Equal(1080, bounds.Height, 0.5f);
    }

    /// <summary>The program's capture host, drawing with Skia into memory in place of its OpenGL device.</summary>
    sealed class SkiaHost(IBindingContext bindings)
        : CaptureCompositionHost<ISkiaFrameContext>(() => new SkiaRenderTarget { IsCapture = true },
            new SkiaRenderer(SynchronousDispatcher.Default), new NonInteractiveController(), bindings);

    /// <summary>
    /// A shape whose stroke has a thickness but no brush, and no fill, draws nothing, beside a
    /// white shape that draws.
    /// </summary>
    [Fact]
    public async Task CapturingAShapeWithAnEmptyStrokeAndNoFillDrawsNothingOfIt()
    {
        // The page rectangle has no style set. The outline has only a stroke, 8 wide, with an
        // empty brush and no fill.
        var page = Node(new Layout.Anchored(new Extent(0, 0, 1, 1)), new Geometry.Rectangle(new Extent(100, 100, 400, 300)));
        var outline = Node(new Layout.Anchored(new Extent(0, 0, 1, 1)), new Geometry.Rectangle(new Extent(600, 100, 400, 300)),
            new Style { Stroke = new Stroke(Brush.Empty.Instance, 8) });
        await using var bindings = new BindingContext(new SessionRegistry(new MediaContext()));
        using var host = new SkiaHost(bindings);

        host.Attach(new OblaRo.Graphics.Composition.Composition { Root = SceneFrames.Root(page, outline) });
        using var raster = await host.Capture(RasterEncoding.Png);

        // The decoded PNG must contain white, and every pixel that is not fully transparent must
        // have a red channel of at least 200.
        using var bitmap = SkiaSharp.SKBitmap.Decode(raster.Stream);
        Assert.Contains(bitmap.Pixels, p => p == SkiaSharp.SKColors.White);
        Assert.DoesNotContain(bitmap.Pixels, p => p.Alpha > 0 && p.Red < 200);
    }
}
