using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Media.Timelines;

/// <summary>
/// One directive in an ffmpeg filter graph, with no knowledge of where
/// it sits in the graph or what media type it operates on. A structured
/// value rather than a string so that a malformed graph is unrepresentable,
/// and so that inspection is a pattern match rather than string comparison.
/// </summary>
public sealed record Filter(string Name, string? Args = null)
{
    public override string ToString() => Args is null ? Name : $"{Name}={Args}";

    public static Filter SetPts(TimeSpan offset, float rate = 1, TimeSpan lead = default)
    {
        // Rate divides the restarted PTS, so a rate of 2 halves timestamps and plays twice as
        // fast.
        var setpts = rate == 1F ? "PTS-STARTPTS" : "(PTS-STARTPTS)/" + rate.ToStringInvariant("0.####");

        // A segment with a lead starts before its offset: its PTS shifts by the
        // difference, which may be negative.
        if (lead > TimeSpan.Zero)
        {
            // For example, an offset of 1 s with a lead of 1.5 s gives "-0.500000/TB", starting
            // the segment half a second before zero on the output timeline.
            var remainder = offset - lead;
            return new("setpts", setpts + (remainder < TimeSpan.Zero ? "-" : "+") +
                    Microseconds(remainder.Duration()) + "/TB");
        }
        // A zero or negative offset with no lead only restarts at zero; no negative shift is
        // emitted.
        if (offset <= TimeSpan.Zero) return new("setpts", setpts);
        return new("setpts", setpts + "+" + Seconds(offset) + "/TB");
    }

    public static Filter ShiftPts(TimeSpan shift) =>
            new("setpts", "PTS" + (shift < TimeSpan.Zero ? "-" : "+") + Microseconds(shift.Duration()) + "/TB");

    /// <summary>
    /// Audio PTS restarted at zero on its own stream.
    /// </summary>
    public static Filter ASetPts() => new("asetpts", "PTS-STARTPTS");

    /// <summary>One frame and stop: `trim` drops the rest and its EOF ends the stream.</summary>
    public static Filter TrimToFirstFrame() => new("trim", "end_frame=1");

    public static Filter TrimFrom(TimeSpan start) => new("trim", "start=" + Seconds(start));
    public static Filter LoopForever() => new("loop", "loop=-1:size=1:start=0");
    public static Filter ATempo(double factor) => new("atempo", factor.ToStringInvariant("0.####"));

    /// <summary>
    /// Whole milliseconds by truncation, for example 1.2345 s gives 1234; all=1 delays every
    /// channel alike.
    /// </summary>
    public static Filter ADelay(TimeSpan offset) => new("adelay", $"{(long)offset.TotalMilliseconds}:all=1");

    public static Filter AResample(int samplesPerSecond) => new("aresample", samplesPerSecond.ToStringInvariant());
    public static Filter Volume(float gain) => new("volume", gain.ToStringInvariant("0.###"));
    /// <summary>
    /// normalize=0 keeps each input's level instead of dividing by the input count;
    /// duration=longest lets the mix run to the longest input.
    /// </summary>
    public static Filter AMix(int inputs) => new(
            "amix", $"inputs={inputs.ToStringInvariant()}:normalize=0:duration=longest:dropout_transition=0");

    public static Filter AFormatChannelLayout(string layout) => new("aformat", $"channel_layouts={layout}");
    public static Filter Scale(int width, int height, string? forceAspect) => new(
            "scale", forceAspect is null
                ? $"w={width}:h={height}"
                : $"w={width}:h={height}:force_original_aspect_ratio={forceAspect}");

    public static Filter Crop(int width, int height) => new("crop", $"{width}:{height}");

    public static Filter CropAt(int width, int height, int x, int y) =>
            new("crop", $"w={width}:h={height}:x={x}:y={y}");

    /// <summary>
    /// Bilinear rather than the default bicubic scaling.
    /// </summary>
    public static Filter ScaleBilinear(int width, int height) =>
            new("scale", $"w={width}:h={height}:flags=bilinear");

    /// <summary>
    /// Crop out a normalized viewport, still in ffmpeg, so the crop happens at
    /// source resolution before any scaling.
    /// </summary>
    public static Filter CropRelative(Extent normalizedViewport) => new(
            "crop", $"w=iw*{normalizedViewport.Width.ToStringInvariant("0.####")}:" +
                    $"h=ih*{normalizedViewport.Height.ToStringInvariant("0.####")}:" +
                    $"x=iw*{normalizedViewport.X.ToStringInvariant("0.####")}:" +
                    $"y=ih*{normalizedViewport.Y.ToStringInvariant("0.####")}");

    public static Filter Transpose() => new("transpose", "clock");

    /// <summary>An arbitrary rotation, separate from the quarter-turns transpose already handles,
    /// with black fill and output sized to the input. The angle goes to radians for the filter.</summary>
    public static Filter Rotate(float degrees) => new("rotate", $"{(degrees * Math.PI / 180).ToStringInvariant("0.######")}:ow=iw:oh=ih:c=black");
    public static Filter SetSar() => new("setsar", "1");
    public static Filter FormatRgba() => new("format", "rgba");
    public static Filter FadeIn(TimeSpan start, TimeSpan duration) => new(
            "fade", $"t=in:st={Seconds(start)}:d={Seconds(duration)}:alpha=1");

    public static Filter FadeOut(TimeSpan start, TimeSpan duration) => new(
            "fade", $"t=out:st={Seconds(start)}:d={Seconds(duration)}:alpha=1");

    public static Filter Fps(FractionI framesPerSecond) => new("fps", framesPerSecond.ToString());
    public static Filter Format(string pixelFormat) => new("format", pixelFormat);
    public static Filter SetTb() => new("settb", "AVTB");

    public static Filter XFade(string transition, TimeSpan duration) =>
            new("xfade", $"transition={transition}:duration={Seconds(duration)}:offset=0");

    /// <summary>The pixel format the overlays composite in.</summary>
    public const string CompositeFormat = "gbrp";
    /// <summary>
    /// The box may differ from the content; with width 100 and content w=80, x becomes x+10.
    /// </summary>
    public static Filter Overlay(int x, int y, int width, int height, TimeRange visibleRange)
    {
        // The box is laid out top-left, so one whose content is not the box's size
        // centres itself inside it.
        return new(
                "overlay",
                $"x='{x}+({width}-w)/2':y='{y}+({height}-h)/2'" +
                $":format={CompositeFormat}:enable='gte(t,{Seconds(visibleRange.Begin)})*lt(t,{Seconds(visibleRange.End)})'");
    }

    /// <summary>Overlay at an exact (x,y) with no box-centring.</summary>
    public static Filter OverlayAt(int x, int y, TimeRange visibleRange) => new(
            "overlay", $"x={x}:y={y}:format={CompositeFormat}" +
            $":enable='gte(t,{Seconds(visibleRange.Begin)})*lt(t,{Seconds(visibleRange.End)})'");
    public static Filter FormatGbrap() => new("format", "gbrap");

    /// <summary>boxblur over luma, chroma and alpha planes alike, three passes each,
    /// enabled only within the given range.</summary>
    public static Filter BoxBlur(int radius, TimeRange enable) => new(
            "boxblur", $"luma_radius={radius.ToStringInvariant()}:luma_power=3" +
                    $":chroma_radius={radius.ToStringInvariant()}:chroma_power=3" +
                    $":alpha_radius={radius.ToStringInvariant()}:alpha_power=3" +
                    $":enable='gte(t,{Seconds(enable.Begin)})*lt(t,{Seconds(enable.End)})'");

    /// <summary>
    /// Box-blur radius approximating a Gaussian of this sigma over three passes; never below 1. For
    /// example, sigma 2 gives n=4, and (4-1)/2=1.5 rounds to 2.
    /// </summary>
    public static int BoxRadiusForSigma(float sigma)
    {
        // Adding 0.5 before Floor rounds to the nearest whole number.
        var n = (int)Math.Floor(sigma * 3d * Math.Sqrt(2 * Math.PI) / 4 + 0.5);
        return Math.Max(1, (int)Math.Round((n - 1) / 2d, MidpointRounding.AwayFromZero));
    }

    public static Filter Split(int count) => new("split", count.ToStringInvariant());
    public static Filter Copy() => new("copy");
    public static Filter AlphaExtract() => new("alphaextract");
    public static Filter AlphaMerge() => new("alphamerge");
    public static Filter Negate() => new("negate");
    public static Filter Blend(string mode) => new("blend", $"all_mode={mode}");

    public static Filter GBlur(float sigma, TimeRange enable) => new(
            "gblur",
            $"sigma={sigma.ToStringInvariant("0.###")}:enable='gte(t,{Seconds(enable.Begin)})*lt(t,{Seconds(enable.End)})'");

    public static Filter Pixelize(int cell, TimeRange enable) => new(
            "pixelize", $"width={cell.ToStringInvariant()}:height={cell.ToStringInvariant()}:mode=avg" +
                    $":enable='gte(t,{Seconds(enable.Begin)})*lt(t,{Seconds(enable.End)})'");

    /// <summary>Scales the alpha channel by a constant factor.</summary>
    public static Filter AlphaScale(float factor) =>
            new("colorchannelmixer", $"aa={factor.ToStringInvariant("0.####")}");

    /// <summary>
    /// Pads onto a transparent canvas, centring the content inside its box.
    /// </summary>
    public static Filter PadToCanvas(int canvasWidth, int canvasHeight, int x, int y, int boxWidth, int boxHeight) => new(
            "pad", $"w={canvasWidth}:h={canvasHeight}" +
                    $":x={x}+({boxWidth}-iw)/2:y={y}+({boxHeight}-ih)/2:color=black@0");

    /// <summary>Onto the delivery frame, with opaque black around the stage.</summary>
    public static Filter PadToFrame(ExportStage stage) => new(
        "pad", $"w={stage.Frame.Width.ToStringInvariant()}:h={stage.Frame.Height.ToStringInvariant()}" +
                $":x={stage.X.ToStringInvariant()}:y={stage.Y.ToStringInvariant()}:color=black");

    /// <summary>Hold the last frame for `extra`, repeating it to the scheduled end.</summary>
    public static Filter TPadClone(TimeSpan extra) =>
            new("tpad", "stop_mode=clone:stop_duration=" + Seconds(extra));

    public static Filter APadTo(TimeSpan whole) => new("apad", "whole_dur=" + Seconds(whole));
    /// <summary>
    /// Millisecond precision; where that rounding matters, Microseconds is used instead.
    /// </summary>
    static string Seconds(TimeSpan time) => time.TotalSeconds.ToStringInvariant("0.###");

    /// <summary>Seconds to the microsecond, for PTS shifts that must not round
    /// to milliseconds.</summary>
    static string Microseconds(TimeSpan time) => time.TotalSeconds.ToStringInvariant("0.000000");
}
