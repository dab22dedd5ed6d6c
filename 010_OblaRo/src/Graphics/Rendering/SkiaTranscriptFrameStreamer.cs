/*
 * Renders a transcript view into a run of raw premultiplied BGRA frames and writes them back to
 * back to a stream, with no header between them. A single raster surface and byte buffer are
 * reused for every frame. For each frame index the code computes its time, builds a clock snapshot
 * at that time, draws the transcript scaled from model space to the frame size, then copies the
 * pixels out and writes them. Cancellation is checked before each frame.
 */
using OblaRo.Graphics.Animation;
using static OblaRo.Graphics.Brush;
using OblaRo.Graphics.Composition;
using static OblaRo.Graphics.Geometry;
using OblaRo.Graphics.Media.Transcripts;
using OblaRo.Spatial;

using SkiaSharp;

using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Graphics.Rendering;

[ServiceRegistration(CreationPolicy.Application, typeof(ITranscriptFrameStreamer))]
public sealed class SkiaTranscriptFrameStreamer : ITranscriptFrameStreamer
{
    public async Task StreamFrames(
        Transcript view,
        Extent modelBounds,
        float canvasAspect,
        SizeI frameSize,
        TimeRange clockRange,
        FractionI frameRate,
        Stream output,
        CancellationToken cancellationToken)
    {
        // The scale factors below divide by the model size, so zero or negative sizes are rejected
        // up front.
        if (modelBounds.Width <= 0 || modelBounds.Height <= 0 || frameSize.Width <= 0 || frameSize.Height <= 0)
            throw new ArgumentException("Transcript frame streaming requires non-empty bounds.");

        var info   = new SKImageInfo(frameSize.Width, frameSize.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var surface = SKSurface.Create(info) ?? throw new InvalidOperationException("Could not create the transcript raster surface.");
        var canvas = surface.Canvas;
        // The pixmap views the surface's own memory and is only valid while the surface lives;
        // both are disposed when the method returns.
        using var pixels = surface.PeekPixels() ?? throw new InvalidOperationException("Could not access the transcript raster pixels.");
        var geometry = new Rectangle(new Extent(0, 0, modelBounds.Width, modelBounds.Height));
        // Axes scale independently, e.g. model 1920x1080 into 960x540 gives 0.5 on both.
        var scaleX   = frameSize.Width / modelBounds.Width;
        var scaleY   = frameSize.Height / modelBounds.Height;
        var clockId  = Id<Clock>.NextId();

        // Example: a 2.5 s range at 30/1 gives round(75) = 75 frames.
        var frameCount = (long)Math.Round(clockRange.Duration.TotalSeconds * frameRate.Quotient);
        var frameBytes = new byte[info.BytesSize];
        for (var frame = 0L; frame < frameCount; frame++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Multiplying before dividing keeps the tick count exact: frame 3 at 30/1 is 3 *
            // 10,000,000 * 1 / 30 = 1,000,000 ticks, 0.1 s after Begin.
            var time = clockRange.Begin + TimeSpan.FromTicks(
                frame * TimeSpan.TicksPerSecond * frameRate.Denominator / frameRate.Numerator);
            // Every snapshot reuses the clockId created once above, so all frames report the same
            // clock identity.
            var snapshot = new ClockSnapshot([
                new PlaybackClockInfo(
                    clockId,
                    view.Clock,
                    ClockKind.Media,
                    time,
                    null,
                    1,
                    true,
                    null,
                    false,
                    false,
                    false)
            ]);

            // Save and Restore keep the scale from compounding across frames.
            canvas.Save();
            canvas.Scale(scaleX, scaleY);
            canvas.Clear(SKColors.Black);
            SkiaTranscriptRenderer.DrawTranscript(canvas, geometry, view, snapshot, canvasAspect);
            canvas.Restore();
            // Flushing before reading ensures the drawn content has reached the pixel memory.
            canvas.Flush();

            // The buffer is reused next frame only after the awaited write completes.
            Marshal.Copy(pixels.GetPixels(), frameBytes, 0, frameBytes.Length);
            await output.WriteAsync(frameBytes, cancellationToken).ConfigureAwait(false);
        }

        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
