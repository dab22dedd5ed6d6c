/*
 * Renders a composition off-screen through a background presentation host, to measure where
 * visuals land, to write PNG stills or numbered PNG sequences, or to stream raw BGRA frames into a
 * stream. Each public method creates its own host from the factory and disposes it when it
 * returns. Each one follows the same order: attach the composition at the output aspect, seek
 * clocks (and media when streaming), wait in CaptureReady until the host reports final content,
 * then capture. CaptureReady is the shared gate. It rethrows media faults and gives up after a
 * fixed number of retries.
 */
using System.Collections.Immutable;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media.Prefetch;
using OblaRo.Presentation.Composition;

namespace OblaRo.IO.Export;

[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(ISceneRasterizer) })]
public class SceneRasterizer : ISceneRasterizer
{
    // the factory is invoked once per operation, so no host state is shared between calls on this
    // instance
    public SceneRasterizer(Func<IBackgroundPresentationHost> hostFactory)
    {
        _hostFactory = hostFactory;
    }
    
    // capture the layout by rendering the scene's background instance at the output
    // aspect, then ask the frame result what each visual rendered and scale it from
    // the frame's render pixels to output pixels
    public async Task<IReadOnlyDictionary<Id<Visual>, LayoutMeasure>> Measure(
        Composition composition, 
        SizeI resolution, 
        IReadOnlyCollection<Id<Visual>> visualIds,
        IExecutionStatus status)
    {
        using var host = _hostFactory();
        AttachForCapture(host, composition, resolution);
        await CaptureReady(host, status);
        
        // read only after CaptureReady returned, so the layouts come from a frame whose content
        // was final
        var frame = host.State.Frame!;
        var renderSize = frame.RenderInfo.Resolution;
        // horizontal ratio of output to render pixels, e.g. 1920 output over 960 render width
        // gives 2
        float renderToOutputScale = (float)resolution.Width / renderSize.Width;
        
        Dictionary<Id<Visual>, LayoutMeasure> measures = new();
        foreach(var id in visualIds)
        {
            var layout = frame.GetLayout(id, out var found);
            // ids the frame has no layout for are left out, so the result can hold fewer entries
            // than visualIds
            if(!found) continue;
            
            var surface = layout.SurfaceBounds;
            var surfaceTransform = layout.SurfaceTransform;
            // absolute determinant of the 2x2 part is the area scale of the surface transform; its
            // square root is the linear scale, so zscale undoes it, e.g. a uniform scale of 2
            // gives area 4 and zscale 0.5, and a degenerate zero-area transform falls back to 1
            // instead of dividing by zero
            float area = MathF.Abs(
                surfaceTransform.M11 * surfaceTransform.M22
                - surfaceTransform.M12 * surfaceTransform.M21);
            float zscale = area > 0f ? 1f / MathF.Sqrt(area) : 1f;
            
            // each axis is mapped proportionally, e.g. surface X 480 on a 960 render width with
            // 1920 output width becomes 960
            measures[id] = new LayoutMeasure(
                new Extent(
                    surface.X / renderSize.Width * resolution.Width,
                    surface.Y / renderSize.Height * resolution.Height,
                    surface.Width / renderSize.Width * resolution.Width,
                    surface.Height / renderSize.Height * resolution.Height),
                layout.LocalBounds,
                zscale * renderToOutputScale);
        }
        return measures;
    }
    
    // the clock seek happens before the readiness wait, so the wait covers the requested position;
    // the file gets a random name in outputFolder and its full path is returned
    public async Task<string> RasterizeStill(
        Composition composition, 
        SizeI resolution, 
        string outputFolder, 
        IExecutionStatus status,
        TimeSpan? clockPosition = default)
    {
        using var host = _hostFactory();
        AttachForCapture(host, composition, resolution);
        if(clockPosition is { } clockPositionValue)
        {
            host.SeekClocks(clockPositionValue);
        }
        await CaptureReady(host, status);
        return await CaptureTo(host, Path.Combine(outputFolder, $"scene-{Guid.NewGuid():N}.png"), status);
    }

    public async Task<string> RasterizeSequence(
        Composition composition,
        SizeI resolution,
        TimeRange clockRange,
        FractionI frameRate,
        string outputFolder,
        IExecutionStatus status)
    {
        using var host = _hostFactory();
        AttachForCapture(host, composition, resolution);
        host.SeekClocks(clockRange.Begin);
        await CaptureReady(host, status);

        var prefix = Path.Combine(outputFolder, $"snippet-{Guid.NewGuid():N}");
        // both ends are included, e.g. 2 s at 30/1 gives ceil(60)+1 = 61 frames at 0 to 2 s; a
        // fractional product rounds up, so 1.05 s gives 33 frames and the last lands at 32/30 s,
        // past the range end
        int frameCount = (int)Math.Ceiling(clockRange.Duration.TotalSeconds * frameRate.Numerator / frameRate.Denominator) + 1;
        for (int i = 0; i < frameCount; i++)
        {
            status.ThrowIfCancellationRequested();
            // the offset is derived from the index with multiplication before division, so
            // rounding never accumulates, e.g. i=1 at 30000/1001 gives 10,010,000,000/30000 =
            // 333,666 ticks
            var position = TimeSpan.FromTicks((long)i * TimeSpan.TicksPerSecond * frameRate.Denominator / frameRate.Numerator);
            host.SeekClocks(clockRange.Begin + position);
            await CaptureTo(host, $"{prefix}-{i:0000}.png", status);
        }
        
        // ffmpeg's pattern syntax with the width of the frame number embedded
        return prefix + "-%04d.png";
    }

    // supply frames to ffmpeg, it handles the actual movie export
    public async Task StreamFrames(Composition composition,
        SizeI resolution,
        TimeRange clockRange,
        FractionI frameRate,
        Stream output,
        CancellationToken cancellationToken)
    {
        // unlike the PNG paths, this one seeks media as well as clocks and validates raw frames
        using var host = _hostFactory();
        AttachForCapture(host, composition, resolution);
        // a transcript keeps only what is visible in its canvas, so the frame height is
        // part of the content and has to match the raster that goes to the pipe
        host.OutputHeight = resolution.Height;

        host.SeekClocks(clockRange.Begin);
        host.SeekMedia(clockRange.Begin);
        var status = new ExecutionStatus(cancellationToken);
        await CaptureReady(host, status);

        // rounded with no extra end frame, e.g. 2 s at 30 fps gives 60 frames at positions 0 to
        // 59/30 s
        long frameCount = (long)Math.Round(clockRange.Duration.TotalSeconds * frameRate.Quotient);

        long frame = 0;
        while (frame < frameCount)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var position = clockRange.Begin + TimeSpan.FromTicks(frame * TimeSpan.TicksPerSecond * frameRate.Denominator / frameRate.Numerator);

            host.SeekClocks(position);
            host.SeekMedia(position);

            using var raster = await host.Capture(RasterEncoding.Raw, cancellationToken);
            // the raw bytes go out with no header, so any size, format or padding mismatch would
            // shift every frame after it; failing here stops a corrupt stream
            if (raster.Resolution != resolution || raster.PixelFormat != RasterPixelFormat.Bgra8888 || raster.Stride != (resolution.Width * 4))
                throw new InvalidOperationException($"The capture host rendered {raster.Resolution.Width}x{raster.Resolution.Height} {raster.PixelFormat} " +
                    $"(stride {raster.Stride}); the pipe expects {resolution.Width}x{resolution.Height} BGRA, tightly packed.");

            // the raster is disposed at the end of each iteration by its using declaration
            await raster.Stream.CopyToAsync(output, cancellationToken);
            frame++;
        }

        await output.FlushAsync(cancellationToken);
    }

    // properties are set before Attach, and PreserveClocks is the attach mode on every path
    static void AttachForCapture(IBackgroundPresentationHost host, Composition composition, SizeI resolution)
    {
        const AttachMode mode = AttachMode.PreserveClocks;
        host.Aspect = resolution.Aspect;
        host.ShowsPresentationBackground = true;

        // each capture/export already walks the composition once - the host prefetches too
        // and fetching twice would queue twice the work and the bar would jump straight to
        // done at the second run's completion notification
        host.Attach(composition with { PrefetchHints = ImmutableArray<PrefetchHint>.Empty }, mode);
    }

    // each pass captures and discards a PNG, then checks ContentFinal; faults are raised only once
    // content is final; with attempt checked before the delay, up to 201 captures and 200 waits of
    // 50 ms run before TimeoutException, and cancellation is checked each pass and during the
    // delay
    static async Task CaptureReady(IBackgroundPresentationHost host, IExecutionStatus status)
    {
        int attempt = 0;
        while (true)
        {
            status.ThrowIfCancellationRequested();
            // kick off the renders even before the clocks are running
            (await host.Capture(RasterEncoding.Png, status.CancellationToken)).Dispose();

            if (host.State.ContentFinal)
            {
                if (host.State.MediaFaults is { Count: > 0 } faults)
                    throw faults.ToException();

                return;
            }

            if (attempt >= MaxAttempts)
                throw new TimeoutException("Scene content did not become ready for rasterization.");

            await Task.Delay(RetryDelay, status.CancellationToken);
            attempt++;
        }
    }

    // File.Create overwrites an existing file at path; the written path is returned to the caller
    static async Task<string> CaptureTo(IBackgroundPresentationHost host, string path, IExecutionStatus status)
    {
        using var raster = await host.Capture(RasterEncoding.Png, status.CancellationToken);
        using var file = File.Create(path);
        await raster.Stream!.CopyToAsync(file, status.CancellationToken);
        return path;
    }

    readonly Func<IBackgroundPresentationHost> _hostFactory;

    // together with RetryDelay this bounds the readiness wait to roughly ten seconds plus capture
    // time
    const int MaxAttempts = 200;
    static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(50);
}
