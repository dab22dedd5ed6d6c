using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;
using OblaRo.Extensions;
using OblaRo.Media;

namespace OblaRo.Media.Timelines;

/// <summary>
/// Lowers a <see cref="Timeline"/> to one ffmpeg argument list.
/// </summary>
public static class TimelineCompiler
{
    /// <summary>
    /// Lowers a <see cref="Timeline"/> to an encoder command, encoded in software, with no pipe sources.
    /// </summary>
    public static FFmpegPlan Compile(Timeline timeline, EncodingProfile profile, string outputPath)
        => Compile(timeline, profile, outputPath, null);

    /// <summary>
    /// As <see cref="Compile(Timeline, EncodingProfile, string, IReadOnlyDictionary{string, string})"/>, with an
    /// explicit encoder selection; a null selection encodes in software.
    /// </summary>
    public static FFmpegPlan Compile(Timeline timeline, EncodingProfile profile, string outputPath, IReadOnlyDictionary<string, string>? pipeNames, EncoderSelection? encoder)
        => CompileCore(timeline, profile, outputPath, pipeNames, encoder);

    /// <summary>
    /// As <see cref="Compile(Timeline, EncodingProfile, string)"/>, but pipe sources resolve through
    /// <paramref name="pipeNames"/> (keyed by <see cref="MediaSource.PipeVideo.SourceKey"/>) — per-clip
    /// named pipes. Data-driven: no pipe names are hardcoded here.
    /// </summary>
    public static FFmpegPlan Compile(Timeline timeline, EncodingProfile profile, string outputPath, IReadOnlyDictionary<string, string>? pipeNames)
        => CompileCore(timeline, profile, outputPath, pipeNames, null);

    private static FFmpegPlan CompileCore(Timeline timeline, EncodingProfile profile, string outputPath,
        IReadOnlyDictionary<string, string>? pipeNames, EncoderSelection? encoderOverride)
    {
        Validate(timeline, profile);

        // An audio-only profile has no video to compile: audio chains, a silence floor and the
        // audio output mapping only.
        if (!profile.HasVideo)
        {
            return CompileAudioOnly(timeline, profile, outputPath);
        }

        timeline = LowerBoundsRamps(timeline);

        var canvas = timeline.Canvas;
        var rate = canvas.FrameRate;
        var duration = timeline.Duration;

        // The rendered frame count: the timeline's own, or the frame grid's count from its phase.
        var perfFrameCount = timeline.FrameCount
            ?? FrameGrid.CountOf(duration, timeline.FramePhase, rate);
        // Frame count turned back into time on the grid, which can exceed the duration when the
        // last frame is partial.
        var paddedDuration = FrameGrid.DurationOf(perfFrameCount, rate);

        // Inputs are deduplicated by argument string, so the same source file at the same timing is
        // one ffmpeg input feeding several uses.
        var inputs = new List<string>();
        string PipeName(MediaSource.PipeVideo pipe)
        {
            if (pipeNames is null || !pipeNames.TryGetValue(pipe.SourceKey, out var name))
            {
                throw new ArgumentException($"No pipe name supplied for pipe source '{pipe.SourceKey}'.", nameof(pipeNames));
            }

            return name;
        }
        // Inputs match by their exact argument text, so one extra character such as a different -t
        // makes a separate input.
        int AddInput(string args)
        {
            var existing = inputs.IndexOf(args);
            if (existing >= 0)
            {
                return existing;
            }

            inputs.Add(args);
            return inputs.Count - 1;
        }

        var pipes = new List<FFmpegPipe>();
        var elements = timeline.VisualElements;
        var inputIndex = new int[elements.Length];

        // The time range compile-time bounds queries cover: the whole timeline.
        var whole = new TimeRange(TimeSpan.Zero, duration);

        // A backdrop effect's parent mask, its tint wash and a masked element's own mask are each
        // one more input.
        var parentMaskInputs = new int?[elements.Length];
        var tintInputs = new int?[elements.Length];
        var maskInputs = new int?[elements.Length];

        for (var index = 0; index < elements.Length; index++)
        {
            var element = elements[index];
            if (element.Source is MediaSource.PipeVideo pipe)
            {
                var name = PipeName(pipe);
                // A pipe name is registered once even when several elements read it; the input
                // itself deduplicates through AddInput.
                if (!pipes.Any(existing => existing.PipeName == name))
                {
                    pipes.Add(new FFmpegPipe(name, pipe.SourceKey));
                }

                // Pipe sources are read raw at the canvas rate, with no time window; PipeName
                // throws if the key has no entry.
                inputIndex[index] = AddInput(PipeInputArgs(pipe, name, rate));
            }
            else if (element.Backdrop is { } backdrop)
            {
                // A backdrop effect: its source is its region mask, read over the whole timeline,
                // as is the parent mask it multiplies with when one is given.
                inputIndex[index] = AddInput(InputArgs(element.Source, whole, rate));
                // The parent mask and tint are inputs of their own, indexed per element, so
                // CompileBackdrop can refer to them by label.
                if (backdrop.ParentMaskPath is { } parentPath)
                {
                    parentMaskInputs[index] = AddInput(InputArgs(new MediaSource.ImageFile(parentPath), whole, rate));
                }

                // A fully transparent tint adds no input, and CompileBackdrop then skips the wash.
                if (TintAlpha(backdrop.TintArgb) > 0f)
                {
                    // The tint wash: a flat colour source the timeline's length on the canvas grid.
                    tintInputs[index] = AddInput($"-f lavfi -t {Seconds(duration)} -i color=c=0x{TintRgb(backdrop.TintArgb)}:s={canvas.Resolution.Width}x{canvas.Resolution.Height}:r={rate}");
                }
            }
            else if (element.BlendMode != TimelineBlendMode.Normal)
            {
                // A blended element's still, read over the whole timeline.
                inputIndex[index] = AddInput(InputArgs(element.Source, whole, rate));
            }
            else
            {
                if (element.MaskPath is { } mask)
                {
                    // A masked element's own mask, read over the whole timeline.
                    maskInputs[index] = AddInput(InputArgs(new MediaSource.ImageFile(mask), whole, rate));
                }

                // Normal elements read only their lifetime, unlike backdrops, blends and masks
                // which read the whole timeline.
                var args = InputArgs(element.Source, element.Lifetime, rate);

                // Inputs are shared only when source AND timing match exactly.
                inputIndex[index] = AddInput(args);
            }
        }

        // The base canvas: a colour source two frames longer than the rendered frame count.
        const int basePadFrames = 2;
        // The two extra frames keep the base from ending before the last output frame; the output
        // is cut by -frames:v anyway.
        var baseColor = BaseColor(timeline);
        var baseInput = AddInput(
            $"-f lavfi -t {Seconds(FrameGrid.DurationOf(perfFrameCount + basePadFrames, rate))} -i color=c={baseColor}:s={canvas.Resolution.Width}x{canvas.Resolution.Height}:r={rate}");

        var audioInputs = new int[timeline.AudioElements.Length];
        for (var index = 0; index < audioInputs.Length; index++)
        {
            var element = timeline.AudioElements[index];
            audioInputs[index] = AddInput(InputArgs(element.Source, element.Lifetime, rate));
        }

        // With no audio elements a silent stereo source the timeline's length feeds [aout], so the
        // second -map always has a stream.
        int? silenceInput = timeline.AudioElements.Length == 0
            ? AddInput($"-f lavfi -t {Seconds(duration)} -i anullsrc=channel_layout=stereo:sample_rate={profile.AudioSamplesPerSecond}")
            : null;

        // An entrance wipe's outgoing image, held for the wipe's duration plus a tenth of a second.
        int? wipeInput = timeline.EntranceWipe is { } wipeEntry
            ? AddInput($"-loop 1 -framerate {rate} -t {Seconds(wipeEntry.Duration + TimeSpan.FromSeconds(0.1))} -i \"{wipeEntry.ImagePath}\"")
            : null;

        var graph = new FilterGraph();

        // A timeline with a frame phase shifts the base canvas onto the output clock here.
        var baseVideo = "[" + baseInput.ToStringInvariant() + ":v]";
        // A positive phase shifts the base forward and is shifted back after all overlays, so the
        // overlay times line up with the phase.
        if (timeline.FramePhase > TimeSpan.Zero)
        {
            graph.Add(new FilterChain([baseVideo],
                [Filter.SetTb(), Filter.ShiftPts(timeline.FramePhase)],
                "[canvas]"));
            baseVideo = "[canvas]";
        }

        for (var draw = 0; draw < elements.Length; draw++)
        {
            var element = elements[draw];
            // One overlay per constant-bounds interval of the element's lifetime.
            var boundsIntervals = GetBoundsIntervals(element);
            // The input label uses the index of the element's own input, which may be shared with
            // other elements.
            var elementInput = "[" + inputIndex[draw] + ":v]";
            if (element.Backdrop is { } draws)
            {
                // A backdrop effect blurs or pixelates the canvas inside its region mask.
                baseVideo = CompileBackdrop(graph, baseVideo, "[" + inputIndex[draw] + ":v]", draw, element, draws, parentMaskInputs[draw] is { } parentIndex ? "[" + parentIndex + ":v]" : null, tintInputs[draw] is { } tintIndex ? "[" + tintIndex + ":v]" : null);
            }
            else if (element.BlendMode != TimelineBlendMode.Normal)
            {
                // A blended element: a still blended against the base inside its own alpha.
                baseVideo = CompileBlended(graph, baseVideo, "[" + inputIndex[draw] + ":v]", draw, element, canvas);
            }
            else if (boundsIntervals.Count == 1)
            {
                var (range, bounds) = boundsIntervals[0];
                // Rounded once, so the scale and overlay use the same whole pixels.
                var rounded = Round(bounds);

                var chain = new List<Filter>(FrameHoldFilters(element.Source))
                {
                    Filter.SetPts(element.Lifetime.Begin, SourceRate(element.Source), SourceLead(element.Source)),
                };
                chain.AddRange(HoldFilters(element));
                chain.AddRange(ViewportFilters(element.SourceViewport));
                chain.AddRange(RotationFilters(element.RotationDegrees));
                // A masked element scales straight to its rectangle so it matches the mask crop
                // pixel for pixel; Validate requires Stretch for this.
                if (element.MaskPath is not null)
                {
                    // A masked element scales straight to its rectangle and carries alpha for the mask.
                    chain.Add(Filter.ScaleBilinear(rounded.Width, rounded.Height));
                    chain.Add(Filter.SetSar());
                    chain.Add(Filter.FormatRgba());
                }
                else
                {
                    chain.AddRange(LayoutFilters(element.Layout, rounded.Width, rounded.Height));
                }

                // Opacity comes after scaling, so the fade's format change works on the final-size
                // frame.
                chain.AddRange(OpacityFilters(element.Opacity));

                var overlaid = $"[v{draw}]";
                graph.Add(new FilterChain([elementInput], chain, overlaid));
                // The mask is read at canvas size and cropped at the element's rectangle, so the
                // cropped alpha lines up with the scaled element.
                if (maskInputs[draw] is { } maskIndex)
                {
                    // The mask's alpha, cropped to the element's rectangle, becomes the element's alpha.
                    graph.Add(new FilterChain([$"[{maskIndex}:v]"],
                        [Filter.FormatRgba(), Filter.AlphaExtract(), Filter.CropAt(rounded.Width, rounded.Height, rounded.X, rounded.Y)],
                        $"[sm{draw}]"));
                    graph.Add(new FilterChain([overlaid, $"[sm{draw}]"],
                        [Filter.AlphaMerge()],
                        $"[vm{draw}]"));
                    overlaid = $"[vm{draw}]";
                }

                var next = $"[ov{draw}]";
                graph.Add(new FilterChain(
                    [baseVideo, overlaid],
                    [Filter.Overlay(rounded.X, rounded.Y, rounded.Width, rounded.Height, range)],
                    next));
                baseVideo = next;
            }
            else
            {
                // One split output per bounds interval, labelled [vs{draw}-{i}].
                var duplicates = string.Concat(Enumerable.Range(0, boundsIntervals.Count).Select(i => $"[vs{draw}-{i}]"));

                var chain = new List<Filter>();
                chain.AddRange(FrameHoldFilters(element.Source));
                chain.Add(Filter.SetPts(element.Lifetime.Begin, SourceRate(element.Source), SourceLead(element.Source)));
                chain.AddRange(HoldFilters(element));
                chain.AddRange(ViewportFilters(element.SourceViewport));
                chain.AddRange(RotationFilters(element.RotationDegrees));
                // Opacity is applied before the split, so every interval carries the same fades at
                // the same times.
                chain.AddRange(OpacityFilters(element.Opacity));

                // Rotation transposes artwork (90-degree multiples) but never the resting rectangle.
                graph.Add(new FilterChain([elementInput], chain, $"[v{draw}]"));
                // split has to have exactly as many outputs as intervals, or the graph has
                // unconnected pads.
                graph.Add(new FilterChain([$"[v{draw}]"], [new Filter("split", boundsIntervals.Count.ToStringInvariant())], duplicates));

                for (var interval = 0; interval < boundsIntervals.Count; interval++)
                {
                    var (range, bounds) = boundsIntervals[interval];
                    var rounded = Round(bounds);

                    var wrapChain = new List<Filter>();
                    // Each interval scales to its own rectangle and is overlaid only during its
                    // range, so the rectangle changes by steps.
                    wrapChain.AddRange(LayoutFilters(element.Layout, rounded.Width, rounded.Height));
                    graph.Add(new FilterChain([$"[vs{draw}-{interval}]"], wrapChain, $"[v{draw}-{interval}]"));

                    var next = $"[ov{draw}-{interval}]";
                    graph.Add(new FilterChain(
                        [baseVideo, $"[v{draw}-{interval}]"],
                        [Filter.Overlay(rounded.X, rounded.Y, rounded.Width, rounded.Height, range)],
                        next));
                    baseVideo = next;
                }
            }
        }

        // A phase timeline returns to the frame grid before the wipe and the output see it.
        if (timeline.FramePhase > TimeSpan.Zero)
        {
            // Reverses the phase shift added at the start of the graph, before the wipe and the
            // output.
            graph.Add(new FilterChain([baseVideo],
                [Filter.ShiftPts(-timeline.FramePhase)],
                "[grid]"));
            baseVideo = "[grid]";
        }

        // The entrance wipe: its image, fitted to the canvas, and the composed video are both
        // pinned to the frame rate, then cross-wiped.
        if (timeline.EntranceWipe is { } transition)
        {
            // wipeInput is set whenever EntranceWipe is set, so the Value access here holds.
            graph.Add(new FilterChain(["[" + wipeInput!.Value.ToStringInvariant() + ":v]"],
                [Filter.SetPts(TimeSpan.Zero, 1f, TimeSpan.Zero), Filter.Scale(canvas.Resolution.Width, canvas.Resolution.Height, "decrease"), new Filter("pad", $"{canvas.Resolution.Width.ToStringInvariant()}:{canvas.Resolution.Height.ToStringInvariant()}:(ow-iw)/2:(oh-ih)/2"), Filter.SetSar(), Filter.Format("yuv420p"), Filter.Fps(rate), Filter.SetTb()],
                "[wipea]"));
            graph.Add(new FilterChain([baseVideo],
                [Filter.Format("yuv420p"), Filter.Fps(rate), Filter.SetTb()],
                "[wipeb]"));
            graph.Add(new FilterChain(["[wipea]", "[wipeb]"],
                [Filter.XFade(XFadeTransitionName(transition.Direction), transition.Duration)],
                "[vwipe]"));
            baseVideo = "[vwipe]";
        }

        // The output: the canvas padded to the profile's frame when it differs, on a constant frame rate.
        var outChain = new List<Filter>(2);
        // A smaller canvas is padded into the middle of the profile's frame; Validate has already
        // checked that it fits and has even sides.
        if (canvas.Resolution != profile.Resolution)
        {
            outChain.Add(Filter.PadToFrame(ExportStage.Centered(profile.Resolution, canvas.Resolution)));
        }

        // fps comes last so the output is a constant frame rate after all the overlays and
        // padding.
        outChain.Add(Filter.Fps(rate));
        graph.Add(new FilterChain([baseVideo], outChain, "[vout]"));

        AddAudioChain(graph, timeline, profile, audioInputs, silenceInput);

        var arguments = new List<string>();
        arguments.AddRange(inputs);

        var filterGraphText = graph.Serialize();
        arguments.Add($"-filter_complex \"{filterGraphText}\"");
        arguments.Add("-map \"[vout]\" -map \"[aout]\"");

        // The output runs for the longer of the timeline and its whole frames, capped at the frame count.
        var outputDuration = timeline.Duration > paddedDuration ? timeline.Duration : paddedDuration;

        arguments.Add($"-t {Seconds(outputDuration)} -frames:v {perfFrameCount}");

        // Validation is said to ensure a video codec; the ! assumes it.
        var codec = profile.VideoCodec!.Value; // Profile validation guarantees a video codec.
        var encoder = encoderOverride ?? EncoderSelection.Software(codec);

        arguments.Add(encoder.ToArguments() + " -b:v " + profile.VideoBitsPerSecond!.Value.ToStringInvariant());
        arguments.Add(AudioOutputArguments(profile));
        arguments.Add("-pix_fmt yuv420p");

        // HEVC in MP4 should advertise its codec tag, which Apple players (and ffprobe) name hvc1.
        if (codec == VideoCodec.H265)
        {
            arguments.Add("-tag:v hvc1");
        }

        // The output path is quoted but not escaped, so a path that contains a double quote breaks
        // the command.
        arguments.Add($"\"{outputPath}\"");

        // The plan carries the timeline's duration, not the padded output duration.
        return new FFmpegPlan(string.Join(" ", arguments), duration)
        {
            Pipes = [.. pipes],
            FilterGraph = filterGraphText,
        };
    }

    /// <summary>
    /// The audio-only render: the audio chain over the timeline's audio elements into
    /// <c>[aout]</c>, mapped without video, encoded to the profile's audio codec and cut at the
    /// timeline's duration.
    /// </summary>
    static FFmpegPlan CompileAudioOnly(Timeline timeline, EncodingProfile profile, string outputPath)
    {
        // An audio-only profile throws on any picture content rather than silently dropping it.
        if (timeline.VisualElements.Length > 0 || timeline.EntranceWipe is not null)
        {
            throw new ArgumentException("An audio-only profile cannot render visual elements.", nameof(timeline));
        }

        var duration = timeline.Duration;

        var inputs = new List<string>();
        int AddInput(string args)
        {
            var existing = inputs.IndexOf(args);
            if (existing >= 0)
            {
                return existing;
            }

            inputs.Add(args);
            return inputs.Count - 1;
        }

        var audioInputs = new int[timeline.AudioElements.Length];
        for (var index = 0; index < audioInputs.Length; index++)
        {
            var element = timeline.AudioElements[index];
            audioInputs[index] = AddInput(InputArgs(element.Source, element.Lifetime, timeline.Canvas.FrameRate));
        }

        int? silenceInput = timeline.AudioElements.Length == 0
            ? AddInput($"-f lavfi -t {Seconds(duration)} -i anullsrc=channel_layout=stereo:sample_rate={profile.AudioSamplesPerSecond}")
            : null;

        var graph = new FilterGraph();
        AddAudioChain(graph, timeline, profile, audioInputs, silenceInput);

        var arguments = new List<string>();
        arguments.AddRange(inputs);
        var filterGraphText = graph.Serialize();
        arguments.Add($"-filter_complex \"{filterGraphText}\"");
        arguments.Add("-map \"[aout]\" -vn");
        arguments.Add($"-t {Seconds(duration)}");
        arguments.Add(AudioOutputArguments(profile));
        arguments.Add($"\"{outputPath}\"");

        return new FFmpegPlan(string.Join(" ", arguments), duration)
        {
            FilterGraph = filterGraphText,
        };
    }

    /// <summary>
    /// The audio chain into <c>[aout]</c>: a silence floor, one element straight through, or
    /// per-element chains summed by a mix, padded to the timeline's duration when they end early.
    /// </summary>
    static void AddAudioChain(FilterGraph graph, Timeline timeline, EncodingProfile profile,
        int[] audioInputs, int? silenceInput)
    {
        if (timeline.AudioElements.Length == 1)
        {
            var element = timeline.AudioElements[0];
            var filters = ElementAudioFilters(element, profile);
            // Audio ending more than 1 ms before the timeline is padded with silence up to the
            // duration.
            if (timeline.Duration - element.Lifetime.End > TimeSpan.FromMilliseconds(1))
            {
                filters.Add(Filter.APadTo(timeline.Duration));
            }

            graph.Add(new FilterChain(["[" + audioInputs[0] + ":a]"], filters, "[aout]"));
        }
        else if (timeline.AudioElements.Length > 1)
        {
            var labels = new List<string>(timeline.AudioElements.Length);
            var lastEnd = TimeSpan.Zero;
            for (var index = 0; index < timeline.AudioElements.Length; index++)
            {
                var element = timeline.AudioElements[index];
                var filters = ElementAudioFilters(element, profile);
                // Mono and stereo mixes get a common layout; for more than two channels nothing is
                // forced.
                var layout = ChannelLayoutName(profile.AudioChannels);
                if (layout is not null)
                {
                    // The mix inputs converge on one channel layout.
                    filters.Add(Filter.AFormatChannelLayout(layout));
                }

                var label = "[a" + index.ToStringInvariant() + "]";
                graph.Add(new FilterChain(["[" + audioInputs[index] + ":a]"], filters, label));
                labels.Add(label);

                // Tracks the latest end over all elements, so padding is added only when every
                // element stops early.
                if (element.Lifetime.End > lastEnd)
                {
                    lastEnd = element.Lifetime.End;
                }
            }

            var chain = new List<Filter> { Filter.AMix(labels.Count) };
            if (timeline.Duration - lastEnd > TimeSpan.FromMilliseconds(1))
            {
                chain.Add(Filter.APadTo(timeline.Duration));
            }

            graph.Add(new FilterChain(labels, chain, "[aout]"));
        }
        else
        {
            // Only reached when no audio elements exist, in which case the callers always set
            // silenceInput.
            graph.Add(new FilterChain(["[" + silenceInput + ":a]"], [Filter.AResample(profile.AudioSamplesPerSecond)], "[aout]"));
        }
    }

    /// <summary>
    /// A timed element's audio lane: its rate's tempo chain, a delay onto the output clock, a
    /// resample to the profile's rate, and its constant gain last.
    /// </summary>
    static List<Filter> ElementAudioFilters(AudioElement element, EncodingProfile profile)
    {
        // Timestamps restart at zero so the delay alone places the element on the output clock.
        var filters = new List<Filter> { Filter.ASetPts() };
        // Tempo comes before the delay, so the delay is in output time and is not scaled by the
        // rate.
        filters.AddRange(TempoFilters(SourceRate(element.Source)));

        if (element.Lifetime.Begin > TimeSpan.Zero)
        {
            filters.Add(Filter.ADelay(element.Lifetime.Begin));
        }

        filters.Add(Filter.AResample(profile.AudioSamplesPerSecond));

        // Gain is read once at the begin; Validate allows only constant gain.
        var gain = element.Gain.ValueAt(element.Lifetime.Begin);
        if (MathF.Abs(gain - 1f) > 0.001f)
        {
            filters.Add(Filter.Volume(gain));
        }

        return filters;
    }

    /// <summary>The shared layout every ≤2-channel mix input converges on, or null past stereo.</summary>
    static string? ChannelLayoutName(int channels) => channels switch
    {
        1 => "mono",
        2 => "stereo",
        _ => null,
    };

    /// <summary>The encoder's audio arguments — codec, bit rate, sample rate and channel count.</summary>
    static string AudioOutputArguments(EncodingProfile profile) =>
        $"-c:a {AudioEncoderName(profile.AudioCodec)} -b:a {profile.AudioBitsPerSecond.ToStringInvariant()} -ar {profile.AudioSamplesPerSecond.ToStringInvariant()} -ac {profile.AudioChannels.ToStringInvariant()}";

    /// <summary>Arguments for a stream-copy join of the files a concat-demuxer list names.</summary>
    public static string ConcatArguments(string fileListPath, string outputPath) =>
        $"-f concat -safe 0 -i \"{fileListPath}\" -c copy \"{outputPath}\"";

    /// <summary>
    /// Arguments for container joins: picture and sound each join by concat demuxer and are
    /// mapped into one stream-copied output; without a picture list, the sound list joins alone.
    /// </summary>
    public static string JoinArguments(string pictureListPath, string soundListPath, string outputPath) =>
        pictureListPath is null
            ? ConcatArguments(soundListPath, outputPath)
            : $"-f concat -safe 0 -i \"{pictureListPath}\" -f concat -safe 0 -i \"{soundListPath}\"" +
              $" -map 0:v -map 1:a -c copy \"{outputPath}\"";

    /// <summary>
    /// A join's concat-demuxer list: the segment files, each with its picture duration or its
    /// full duration.
    /// </summary>
    public static string JoinList(IReadOnlyList<RenderedScene> scenes, bool picture)
    {
        var list = new StringBuilder();
        foreach (var scene in scenes)
        {
            var duration = picture ? scene.PictureDuration : scene.Duration;
            // Single quotes are closed, escaped and reopened, following the concat list's quoting.
            list.Append("file '").Append(scene.Path.Replace("'", "'\\''")).Append("'\n");
            // Six fixed decimals in invariant culture, so the list does not depend on locale.
            list.Append("duration ").Append(duration.TotalSeconds.ToStringInvariant("0.000000")).Append('\n');
        }

        return list.ToString();
    }

    /// <summary>
    /// Arguments for extracting the final frame of a rendered file: seek to half a second before
    /// its end and keep overwriting one image with -update 1.
    /// </summary>
    public static string LastFrameArguments(string videoPath, string outputPath) =>
        $"-sseof -0.5 -i \"{videoPath}\" -update 1 \"{outputPath}\"";

    /// <summary>
    /// Arguments for an inset stage's final frame: the frame extraction crops to the stage.
    /// </summary>
    public static string LastFrameArguments(string videoPath, string outputPath, ExportStage stage)
    {
        if (!stage.IsInset)
        {
            return LastFrameArguments(videoPath, outputPath);
        }

        return $"-sseof -0.5 -i \"{videoPath}\" -vf \"{Filter.CropAt(stage.Size.Width, stage.Size.Height, stage.X, stage.Y)}\" -update 1 \"{outputPath}\"";
    }

    /// <summary>
    /// Splits every element with bounds ramps into constant-bounds and stepped-ramp slices; a
    /// timeline with no bounds ramps returns unchanged, so the common case allocates nothing.
    /// </summary>
    static Timeline LowerBoundsRamps(Timeline timeline)
    {
        var anyRamps = false;
        foreach (var element in timeline.VisualElements)
        {
            if (element.Bounds.HasRamps)
            {
                anyRamps = true;
                break;
            }
        }

        // Returns the same instance when no element ramps its bounds.
        if (!anyRamps)
        {
            return timeline;
        }

        var elements = ImmutableArray.CreateBuilder<VisualElement>();
        foreach (var element in timeline.VisualElements)
        {
            if (!element.Bounds.HasRamps)
            {
                elements.Add(element);
            }
            else
            {
                foreach (var part in ExpandRamps(element, timeline.Canvas.FrameRate))
                {
                    elements.Add(part);
                }
            }
        }

        return timeline with { VisualElements = elements.ToImmutable() };
    }

    static IEnumerable<VisualElement> ExpandRamps(VisualElement element, FractionI fps)
    {
        var lifetime = element.Lifetime;

        // Each slice reads only its part of the source and takes the given bounds for its range.
        VisualElement Slice(TimeRange range, Property<Spatial.Extent> bounds) =>
            element with { Source = SliceSource(element.Source, lifetime, range), Lifetime = range, Bounds = bounds };

        // Constant-bounds sub-range: a fresh slice at every stepped keyframe inside it.
        IEnumerable<VisualElement> Constant(TimeSpan from, TimeSpan to)
        {
            var current = from;
            var keyframes = element.Bounds.Keyframes;
            foreach (var keyframe in keyframes)
            {
                // Only stepped keyframes strictly inside the sub-range start a new slice; ramped
                // keyframes are covered by the ramp windows.
                if (keyframe.Ramp is null && keyframe.Time > current && keyframe.Time < to)
                {
                    yield return Slice(new TimeRange(current, keyframe.Time), BoundsAt(element.Bounds, current));
                    current = keyframe.Time;
                }
            }

            if (to > current)
            {
                yield return Slice(new TimeRange(current, to), BoundsAt(element.Bounds, current));
            }
        }

        var active = new List<TimeRange>();
        foreach (var keyframe in element.Bounds.Keyframes)
        {
            if (keyframe.Ramp is { } ramp)
            {
                // Ramps are clamped to the lifetime; a ramp wholly outside it collapses to an
                // empty window and is dropped.
                var begin = Min(Max(keyframe.Time, lifetime.Begin), lifetime.End);
                var end = Min(Max(keyframe.Time + ramp.Duration, lifetime.Begin), lifetime.End);
                if (end > begin)
                {
                    // Ramp windows are merged only against the last window kept, so this relies on
                    // keyframes arriving in time order; a window fully inside the last adds
                    // nothing.
                    if (active.Count > 0 && begin < active[^1].End)
                    {
                        if (end > active[^1].End) // overlapping ramps merge into one window
                        {
                            active[^1] = new TimeRange(active[^1].Begin, end);
                        }
                    }
                    else
                    {
                        active.Add(new TimeRange(begin, end));
                    }
                }
            }
        }

        // Walks the lifetime in order, giving constant slices between windows and one stepped
        // slice per window, so the slices tile the lifetime with no gaps.
        var cursor = lifetime.Begin;
        foreach (var range in active)
        {
            foreach (var part in Constant(cursor, range.Begin))
            {
                yield return part;
            }

            yield return Slice(range, SteppedRampBounds(range, element.Bounds, fps));
            cursor = range.End;
        }

        foreach (var part in Constant(cursor, lifetime.End))
        {
            yield return part;
        }
    }

    /// <summary>
    /// An element's resting rectangle at an instant, lerped component-wise across the eased keyframe
    /// progression — resize/reframe edits ride the same easing vocabulary as motion.
    /// </summary>
    static Spatial.Extent BoundsAt(Property<Spatial.Extent> bounds, TimeSpan time) =>
        bounds.ValueAt(time, (from, to, eased) => new Spatial.Extent(
            from.X + (to.X - from.X) * eased,
            from.Y + (to.Y - from.Y) * eased,
            from.Width + (to.Width - from.Width) * eased,
            from.Height + (to.Height - from.Height) * eased));

    /// <summary>
    /// The stepped approximation of a bounds ramp window: a keyframe at the window's begin and at
    /// every frame instant of the frame grid inside the window, each carrying the ramp's value there.
    /// </summary>
    static Property<Spatial.Extent> SteppedRampBounds(TimeRange window, Property<Spatial.Extent> bounds, FractionI fps)
    {
        // Multiplies before dividing to keep whole ticks: at 30000/1001 fps, index 1 gives
        // 10,000,000 × 1001 / 30000 = 333,666 ticks, truncated.
        TimeSpan FrameTime(long index) => TimeSpan.FromTicks(index * TimeSpan.TicksPerSecond * fps.Denominator / fps.Numerator);

        var keyframes = new List<Keyframe<Spatial.Extent>> { new(window.Begin, BoundsAt(bounds, window.Begin), null) };
        // The first frame index strictly after the window's begin; integer division floors, so at
        // 30/1 fps a begin of 1.02 s gives index 30 + 1 = 31, the frame at about 1.0333 s.
        var index = window.Begin.Ticks * fps.Numerator / (fps.Denominator * TimeSpan.TicksPerSecond) + 1;
        var time = FrameTime(index);
        while (time < window.End)
        {
            // Truncation in FrameTime can land a frame on the window's begin; such a frame is
            // skipped so keyframe times stay strictly increasing.
            if (time > keyframes[^1].Time) // guard the sub-ULP rounding edge (strictly-increasing Times)
            {
                keyframes.Add(new Keyframe<Spatial.Extent>(time, BoundsAt(bounds, time), null));
            }

            time = FrameTime(++index);
        }

        return new Property<Spatial.Extent>([.. keyframes]);
    }

    /// <summary>
    /// A split bounds slice's source at the element's own rate: the first slice keeps the source
    /// window's begin; every later slice opens its clip at its own offset into the lifetime.
    /// </summary>
    static MediaSource SliceSource(MediaSource source, TimeRange lifetime, TimeRange slice) => source switch
    {
        MediaSource.VideoFile video when slice.Begin <= lifetime.Begin => video with
        {
            SourceRange = new TimeRange(video.SourceRange.Begin,
                video.SourceRange.Begin + ToSourceTime(slice.End - lifetime.Begin + video.Lead, video.Rate)),
        },
        MediaSource.VideoFile video => new MediaSource.VideoFile(
            video.Path,
            new TimeRange(
                video.SourceRange.Begin + ToSourceTime(slice.Begin - lifetime.Begin + video.Lead, video.Rate),
                video.SourceRange.Begin + ToSourceTime(slice.End - lifetime.Begin + video.Lead, video.Rate)),
            video.Rate),
        MediaSource.ImageFile or MediaSource.VideoFrame => source,
        _ => throw new NotSupportedException("Animated bounds are not supported on pipe sources."),
    };

    /// <summary>
    /// A backdrop effect's filter chain: the region mask's alpha becomes the matte, the effect's
    /// blur or pixelate runs on a copy of the canvas, the result is overlaid under that matte, and
    /// an optional tint wash follows. Returns the new base video.
    /// </summary>
    static string CompileBackdrop(FilterGraph graph, string currentVideo, string maskInput, int k, VisualElement element, BackdropEffect backdrop, string? parentMaskInput, string? tintInput)
    {
        var overlayRange = element.Lifetime;

        // RGBA then alphaextract, so the mask's alpha becomes the matte.
        graph.Add(new FilterChain(
            [maskInput],
            [Filter.FormatRgba(), Filter.AlphaExtract()],
            $"[mr{k}]"));

        // With a parent mask the matte is the parent's alpha multiplied by the (optionally
        // inverted) region alpha; otherwise it is the region alpha, optionally inverted.
        string matte;
        if (parentMaskInput is not null)
        {
            graph.Add(new FilterChain(
                [parentMaskInput],
                [Filter.FormatRgba(), Filter.AlphaExtract()],
                $"[mp{k}]"));
            // Despite its name, this is the region alpha, not the parent's.
            var parentAlpha = $"[mr{k}]";
            if (backdrop.Invert)
            {
                graph.Add(new FilterChain(
                    [parentAlpha],
                    [Filter.Negate()],
                    $"[mrn{k}]"));
                parentAlpha = $"[mrn{k}]";
            }

            graph.Add(new FilterChain(
                [$"[mp{k}]", parentAlpha],
                [Filter.Blend("multiply")],
                $"[mk{k}]"));
            matte = $"[mk{k}]";
        }
        else
        {
            graph.Add(new FilterChain(
                [$"[mr{k}]"],
                [backdrop.Invert ? Filter.Negate() : Filter.Copy()],
                $"[mk{k}]"));
            matte = $"[mk{k}]";
        }

        // With a tint wash the matte splits into the effect's copy and the wash's.
        var tintCopy = tintInput is not null;
        var runMatte = matte;
        var washMatte = matte;
        if (tintCopy)
        {
            // A label can feed one filter input only, so the matte is split when both the effect
            // and the wash need it.
            graph.Add(new FilterChain([matte], [Filter.Split(2)], $"[mka{k}][mkb{k}]"));
            runMatte = $"[mka{k}]";
            washMatte = $"[mkb{k}]";
        }

        // The canvas splits into the overlay's background and the effect's input.
        graph.Add(new FilterChain(
            [currentVideo],
            [Filter.FormatGbrap(), Filter.Split(2)],
            $"[cb{k}][cf{k}]"));

        Filter effect;
        switch (backdrop.Kind)
        {
            case BackdropKind.Blur:
                // Strength is treated as a blur sigma and turned into a box radius.
                effect = Filter.BoxBlur(Filter.BoxRadiusForSigma(backdrop.Strength), overlayRange);
                break;
            case BackdropKind.Pixelize:
                // Strength is rounded to whole pixels for the block size; Validate limits it to
                // 0..1024.
                effect = Filter.Pixelize((int)MathF.Round(backdrop.Strength), overlayRange);
                break;
            default:
                throw new NotSupportedException($"Backdrop kind '{backdrop.Kind}' has no lowering.");
        }

        // The effect runs on a copy of the canvas, takes the matte as its alpha, and is overlaid
        // on the untouched canvas for the element's lifetime.
        graph.Add(new FilterChain(
            [$"[cf{k}]"],
            [effect, Filter.FormatRgba()],
            $"[fx{k}]"));
        graph.Add(new FilterChain(
            [$"[fx{k}]", runMatte],
            [Filter.AlphaMerge()],
            $"[fxa{k}]"));
        // The effect is overlaid only during the element's lifetime; outside it the canvas passes
        // unchanged.
        graph.Add(new FilterChain(
            [$"[cb{k}]", $"[fxa{k}]"],
            [Filter.OverlayAt(0, 0, overlayRange)],
            $"[ov{k}]"));
        var result = $"[ov{k}]";

        if (tintCopy)
        {
            graph.Add(new FilterChain([tintInput!], [Filter.FormatRgba()], $"[tc{k}]"));
            graph.Add(new FilterChain([$"[tc{k}]", washMatte], [Filter.AlphaMerge()], $"[tca{k}]"));
            // The tint is masked to the matte and then scaled by the ARGB alpha, so a wash at
            // alpha 128 covers at about 0.5.
            graph.Add(new FilterChain([$"[tca{k}]"], [Filter.AlphaScale(TintAlpha(backdrop.TintArgb))], $"[tcb{k}]"));
            graph.Add(new FilterChain([result, $"[tcb{k}]"], [Filter.OverlayAt(0, 0, overlayRange)], $"[ot{k}]"));
            result = $"[ot{k}]";
        }

        return result;
    }

    /// <summary>
    /// A blended element's filter chain: the still, laid out and padded onto a transparent canvas
    /// at its rectangle, is blended against the base; its own alpha becomes the blended layer's
    /// matte, and one overlay at the element's lifetime places it over the base.
    /// </summary>
    static string CompileBlended(FilterGraph graph, string currentVideo, string stillInput, int k, VisualElement element, RenderCanvas canvas)
    {
        var window = element.Lifetime;
        // The first keyframe is enough, since Validate requires constant bounds and opacity for
        // blended elements.
        var rounded = Round(element.Bounds.Keyframes[0].Value);

        // The element's own chain, split into its colour layer and its alpha matte.
        var chain = new List<Filter>();
        chain.AddRange(LayoutFilters(element.Layout, rounded.Width, rounded.Height));
        chain.Add(Filter.FormatRgba());
        // Padding to the full canvas at the element's rectangle lines the layer up with the base
        // for blend, which needs equal sizes.
        chain.Add(Filter.PadToCanvas(canvas.Resolution.Width, canvas.Resolution.Height, rounded.X, rounded.Y, rounded.Width, rounded.Height));
        var opacity = element.Opacity.Keyframes[0].Value;
        // Opacity below 1 scales alpha; the matte is taken after this, so it includes the opacity.
        if (opacity < 1f)
        {
            chain.Add(Filter.AlphaScale(opacity));
        }

        chain.Add(Filter.FormatGbrap());
        chain.Add(Filter.Split(2));
        graph.Add(new FilterChain([stillInput], chain, $"[bs{k}][ba{k}]"));
        graph.Add(new FilterChain([$"[ba{k}]"], [Filter.AlphaExtract()], $"[bm{k}]"));

        // The base rides planar GBRAP: blend runs the element against it, alphamerge applies the
        // element's matte, and the overlay composites at the element's lifetime.
        graph.Add(new FilterChain([currentVideo], [Filter.FormatGbrap(), Filter.Split(2)], $"[cb{k}][cf{k}]"));
        graph.Add(new FilterChain(
            [$"[bs{k}]", $"[cf{k}]"],
            [Filter.Blend(BlendModeName(element.BlendMode)), Filter.FormatRgba()],
            $"[bl{k}]"));
        // The blend result fills the whole canvas; the element's alpha keeps it only where the
        // still is drawn.
        graph.Add(new FilterChain([$"[bl{k}]", $"[bm{k}]"], [Filter.AlphaMerge()], $"[bla{k}]"));
        graph.Add(new FilterChain([$"[cb{k}]", $"[bla{k}]"], [Filter.OverlayAt(0, 0, window)], $"[ov{k}]"));
        return $"[ov{k}]";
    }

    /// <summary>
    /// The blend modes' ffmpeg blend-filter names; SoftLight is refused outright.
    /// </summary>
    public static string BlendModeName(TimelineBlendMode mode) => mode switch
    {
        TimelineBlendMode.Multiply => "multiply",
        TimelineBlendMode.Screen => "screen",
        TimelineBlendMode.HardLight => "hardlight",
        TimelineBlendMode.Darken => "darken",
        TimelineBlendMode.Lighten => "lighten",
        TimelineBlendMode.ColorDodge => "dodge",
        TimelineBlendMode.ColorBurn => "burn",
        TimelineBlendMode.Overlay => "overlay",
        TimelineBlendMode.SoftLight => throw new NotSupportedException(
            "The SoftLight blend mode is not certified against the engine's rendering and is not lowered."),
        TimelineBlendMode.Difference => "difference",
        TimelineBlendMode.Exclusion => "exclusion",
        _ => throw new NotSupportedException($"Blend mode '{mode}' has no ffmpeg lowering."),
    };

    /// <summary>The ARGB word's alpha as a fraction.</summary>
    static float TintAlpha(uint argb) => (argb >> 24 & 0xFF) / 255f;

    /// <summary>The tint colour as the six hex digits lavfi's color source carries (rrggbb).</summary>
    static string TintRgb(uint argb) => (argb & 0xFFFFFFu).ToString("X6", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The base canvas's lavfi colour: the timeline's background colour when set, black otherwise.
    /// </summary>
    static string BaseColor(Timeline timeline) => timeline.BackgroundRgb != 0
        ? "0x" + TintRgb(timeline.BackgroundRgb)
        : "black";

    /// <summary>
    /// A held video frame's filters: the frame is taken from its window (padded with clones of
    /// the last frame and trimmed from the window's end) or from the start of its input, then
    /// looped forever.
    /// </summary>
    static IEnumerable<Filter> FrameHoldFilters(MediaSource source)
    {
        if (source is not MediaSource.VideoFrame frame)
        {
            return [];
        }

        var window = HeldFrameWindow(frame);
        if (window is { } loopWindow)
        {
            // Timestamps restart at zero, a second of clones of the last frame is appended so the
            // trim has a frame to land on, then one frame is kept and looped.
            return
            [
                Filter.SetPts(TimeSpan.Zero, 1f, TimeSpan.Zero),
                Filter.TPadClone(TimeSpan.FromSeconds(1)),
                Filter.TrimFrom(loopWindow),
                Filter.TrimToFirstFrame(),
                Filter.LoopForever(),
            ];
        }

        return [Filter.TrimToFirstFrame(), Filter.LoopForever()];
    }

    /// <summary>
    /// The window read before a held frame taken just before its position: up to half a second;
    /// none for other held frames or a frame at the start.
    /// </summary>
    static TimeSpan? HeldFrameWindow(MediaSource.VideoFrame frame)
    {
        // Only a frame read from just before its position gets a window; a frame at zero has
        // nothing before it and is read directly.
        if (!frame.BeforePosition || frame.Position <= TimeSpan.Zero)
        {
            return null;
        }

        var second = TimeSpan.FromSeconds(0.5);
        // Capped at half a second, so a frame at 0.2 s reads 0.2 s and one at 3 s reads 0.5 s.
        return frame.Position < second ? frame.Position : second;
    }

    /// <summary>
    /// A video whose lifetime outlasts its encoded run holds its last frame for the rest of the
    /// lifetime.
    /// </summary>
    static IEnumerable<Filter> HoldFilters(VisualElement element)
    {
        if (element.Source is not MediaSource.VideoFile file)
        {
            return [];
        }

        // Encoded output length: the source span divided by the rate, less the lead; a 4 s span at
        // rate 2 with 0.5 s lead plays 1.5 s, so a 3 s lifetime holds the last frame for 1.5 s.
        var encoded = TimeSpan.FromTicks((long)Math.Round((double)file.SourceRange.Duration.Ticks / file.Rate)) - file.Lead;
        var hold = element.Lifetime.Duration - encoded;
        // Differences of 1 ms or less are treated as rounding and get no padding.
        return hold > TimeSpan.FromMilliseconds(1) ? [Filter.TPadClone(hold)] : [];
    }

    /// <summary>
    /// The source time that spans an output time at the source's playback rate.
    /// </summary>
    static TimeSpan ToSourceTime(TimeSpan outputTime, float rate) =>
        rate == 1f ? outputTime : TimeSpan.FromTicks((long)Math.Round(outputTime.Ticks * (double)rate));

    static float SourceRate(MediaSource source) => source is MediaSource.VideoFile { Rate: var rate } ? rate : 1f;

    static TimeSpan SourceLead(MediaSource source) => source is MediaSource.VideoFile { Lead: var lead } ? lead : TimeSpan.Zero;

    /// <summary>
    /// The atempo chain for a playback rate: halving stages below 0.5, doubling stages above 2,
    /// and one stage for the remainder.
    /// </summary>
    static IEnumerable<Filter> TempoFilters(float rate)
    {
        if (rate == 1f)
        {
            yield break;
        }

        double remaining = rate;
        // Each atempo stage is kept within 0.5 to 2; rate 0.2 gives 0.5, then 0.4 → 0.8, so the
        // chain is atempo 0.5, atempo 0.8.
        while (remaining < 0.5)
        {
            yield return Filter.ATempo(0.5);
            remaining /= 0.5;
        }

        while (remaining > 2)
        {
            yield return Filter.ATempo(2);
            remaining /= 2;
        }

        // A remainder within 0.0001 of 1 adds no stage, e.g. rate 4 gives two doubling stages and
        // nothing else.
        if (Math.Abs(remaining - 1) > 0.0001)
        {
            yield return Filter.ATempo(remaining);
        }
    }

    static IEnumerable<Filter> OpacityFilters(Property<float> opacity)
    {
        var keyframes = opacity.Keyframes;
        if (opacity.IsConstant)
        {
            // A constant opacity must be 1 within 0.001; anything else throws, and at 1 no filter
            // is added.
            if (Math.Abs(keyframes[0].Value - 1f) > 0.001f)
            {
                throw new NotSupportedException("Constant non-unity opacity is not yet lowered.");
            }

            yield break;
        }

        // Only full linear fade-ins and fade-outs lower; a fade-in after a fade-out is refused.
        var fadedOut = false;
        // Fades act on alpha, so the frame is first made RGBA for the overlay to honour them.
        yield return Filter.FormatRgba();
        // Each later keyframe must be reached by a linear ramp from full to zero or the reverse;
        // the 0.001 margins absorb float noise at the ends.
        for (var index = 1; index < keyframes.Length; index++)
        {
            var keyframe = keyframes[index];
            var previous = keyframes[index - 1].Value;
            if (keyframe.Ramp is not { } ramp)
            {
                throw new NotSupportedException("Stepped opacity changes are not yet lowered — author opacity as fade ramps.");
            }

            if (ramp.Easing != KeyframeEasing.Linear)
            {
                throw new NotSupportedException("Only LINEAR opacity ramps are lowered (ffmpeg's fade filter is linear).");
            }

            if (previous <= 0.001f && keyframe.Value >= 0.999f)
            {
                // A fade-in after any fade-out throws, since the fades are applied in sequence in
                // one chain.
                if (fadedOut)
                {
                    throw new NotSupportedException("Content that fades back in after it has begun to fade out (a document linked again while it is still being cleared) is not yet lowered to export — move the two links further apart than the transition duration.");
                }

                yield return Filter.FadeIn(keyframe.Time, ramp.Duration);
            }
            else if (previous >= 0.999f && keyframe.Value <= 0.001f)
            {
                fadedOut = true;
                yield return Filter.FadeOut(keyframe.Time, ramp.Duration);
            }
            else
            {
                throw new NotSupportedException("Only full 0-to-1 fade-in/fade-out opacity ramps are lowered.");
            }
        }
    }

    /// <summary>The input arguments that read a media source for a lifetime on the frame rate.</summary>
    static string InputArgs(MediaSource source, TimeRange lifetime, FractionI fps)
    {
        switch (source)
        {
            case MediaSource.ImageFile image:
                return $"-loop 1 -framerate {fps} -t {Seconds(lifetime.Duration)} -i \"{image.Path}\"";
            case MediaSource.ImageSequence sequence:
                // Sequences are numbered from 0 and have no -t; the element's lifetime and output
                // cut stop them.
                return $"-framerate {fps} -start_number 0 -i \"{sequence.PathPattern}\"";
            case MediaSource.VideoFrame frame:
                if (HeldFrameWindow(frame) is { } window)
                {
                    // The read ends at the frame's position; when the position is no larger than
                    // the window, reading starts at the file's beginning.
                    return frame.Position > window
                        ? $"-ss {Seconds(frame.Position - window)} -t {Seconds(window)} -i \"{frame.Path}\""
                        : $"-t {Seconds(window)} -i \"{frame.Path}\"";
                }

                // Other held frames read one second from their position; only the first frame is
                // kept by the hold filters.
                return $"-ss {Seconds(frame.Position)} -t 1 -i \"{frame.Path}\"";
            case MediaSource.VideoFile video:
                // -ss is added only for a positive begin; -t always bounds the read to the source
                // span.
                return video.SourceRange.Begin > TimeSpan.Zero
                    ? $"-ss {Seconds(video.SourceRange.Begin)} -t {Seconds(video.SourceRange.Duration)} -i \"{video.Path}\""
                    : $"-t {Seconds(video.SourceRange.Duration)} -i \"{video.Path}\"";
            default:
                throw new NotSupportedException("Unsupported media source: " + source.GetType().Name + ".");
        }
    }

    /// <summary>The input arguments that read raw BGRA frames from a named pipe.</summary>
    static string PipeInputArgs(MediaSource.PipeVideo pipe, string pipeName, FractionI fps) =>
        $"-f rawvideo -pixel_format bgra -video_size {pipe.FrameSize.Width.ToStringInvariant()}x{pipe.FrameSize.Height.ToStringInvariant()} -framerate {fps} -i \"{FFmpegPipe.InputPath(pipeName)}\"";

    /// <summary>
    /// Rounds each component on its own, so width is not right minus left: X 10.5 and Width 20.4
    /// give X 10 (banker's rounding to even) and Width 20, while X 10.6 gives 11; neighbouring
    /// slices can drift by a pixel.
    /// </summary>
    static (int X, int Y, int Width, int Height) Round(Spatial.Extent bounds) =>
        ((int)MathF.Round(bounds.X), (int)MathF.Round(bounds.Y), (int)MathF.Round(bounds.Width), (int)MathF.Round(bounds.Height));

    /// <summary>
    /// The element's lifetime cut at its bounds keyframes, each interval with its keyframe's
    /// rectangle; at least one interval, carrying the last keyframe's rectangle.
    /// </summary>
    static List<(TimeRange Range, Spatial.Extent Bounds)> GetBoundsIntervals(VisualElement element)
    {
        var keyframes = element.Bounds.Keyframes;
        var begin = element.Lifetime.Begin;
        var end = element.Lifetime.End;
        var intervals = new List<(TimeRange Range, Spatial.Extent Bounds)>(keyframes.Length);
        for (var index = 0; index < keyframes.Length; index++)
        {
            // The first interval always starts at the lifetime's begin, whatever the first
            // keyframe's time, so the element is shown from the start.
            var from = index == 0 ? begin : Max(begin, keyframes[index].Time);
            var to = index + 1 < keyframes.Length ? Min(end, keyframes[index + 1].Time) : end;
            if (to > from)
            {
                intervals.Add((new TimeRange(from, to), keyframes[index].Value));
            }
        }

        // When every keyframe lies outside the lifetime, the whole lifetime uses the last
        // keyframe's rectangle, so the list is never empty.
        if (intervals.Count == 0)
        {
            intervals.Add((element.Lifetime, keyframes[^1].Value));
        }

        return intervals;
    }

    static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;

    static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    static IEnumerable<Filter> ViewportFilters(Spatial.Extent? sourceViewport)
    {
        if (sourceViewport is not { } viewport)
        {
            yield break;
        }

        yield return Filter.CropRelative(viewport);
    }

    /// <summary>Quarter turns as transposes, any remaining angle as one rotate.</summary>
    static IEnumerable<Filter> RotationFilters(float degrees)
    {
        if (degrees == 0f)
        {
            yield break;
        }

        // Rounds to the nearest quarter turn, midpoints away from zero; 100° gives one transpose
        // and a 10° rotate, and -45° gives -1 turn, which the modulo wraps to three transposes and
        // a 45° rotate.
        var quarterTurns = (int)MathF.Round(degrees / 90f, MidpointRounding.AwayFromZero);
        var residual = degrees - quarterTurns * 90f;
        // Brings negative turn counts into 0..3 because C# % keeps the sign, e.g. -1 % 4 is -1,
        // which becomes 3.
        var quadrant = (quarterTurns % 4 + 4) % 4;
        for (var turn = 0; turn < quadrant; turn++)
        {
            yield return Filter.Transpose();
        }

        if (residual != 0f)
        {
            yield return Filter.Rotate(residual);
        }
    }

    /// <summary>
    /// The wipe directions' ffmpeg xfade transition names.
    /// </summary>
    static string XFadeTransitionName(WipeDirection direction) => direction switch
    {
        WipeDirection.WipeLeftToRight => "wiperight",
        WipeDirection.WipeRightToLeft => "wipeleft",
        WipeDirection.WipeUpToDown => "wipedown",
        WipeDirection.WipeDownToUp => "wipeup",
        _ => throw new NotSupportedException($"Unsupported wipe direction: {direction}."),
    };

    /// <summary>
    /// Wrap each element at its resting extent before overlay: <c>Fit</c> scales to fit within the box,
    /// <c>Fill</c> scales to cover and crops to the box, and <c>Stretch</c> scales to the box exactly.
    /// </summary>
    static IEnumerable<Filter> LayoutFilters(LayoutMode layout, int width, int height) => layout switch
    {
        LayoutMode.Fit => [Filter.Scale(width, height, "decrease"), Filter.SetSar()],
        LayoutMode.Fill => [Filter.Scale(width, height, "increase"), Filter.Crop(width, height), Filter.SetSar()],
        LayoutMode.Stretch => [Filter.Scale(width, height, null), Filter.SetSar()],
        _ => throw new NotSupportedException($"Unsupported layout mode: {layout}."),
    };

    /// <summary>The ffmpeg encoder name for a video codec.</summary>
    public static string VideoEncoderName(VideoCodec codec) => codec switch
    {
        VideoCodec.H264 => "libx264",
        VideoCodec.H265 => "libx265",
        VideoCodec.MpegVideo2 => "mpeg1video",
        VideoCodec.WindowsMedia2 => "wmv2",
        _ => throw new NotSupportedException($"Unsupported video codec: {codec}."),
    };

    /// <summary>The ffmpeg encoder name for an audio codec.</summary>
    internal static string AudioEncoderName(AudioCodec codec) => codec switch
    {
        AudioCodec.Aac => "aac",
        AudioCodec.Mp3 => "libmp3lame",
        AudioCodec.Mp2 => "mp2",
        AudioCodec.WindowsMedia2 => "wmav2",
        AudioCodec.PcmS16Le => "pcm_s16le",
        _ => throw new NotSupportedException($"Unsupported audio codec: {codec}."),
    };

    static void Validate(Timeline timeline, EncodingProfile profile)
    {
        if (timeline.Duration <= TimeSpan.Zero)
        {
            throw new ArgumentException("Timeline duration must be positive.", nameof(timeline));
        }

        var canvas = timeline.Canvas.Resolution;
        if (canvas.Width <= 0 || canvas.Height <= 0)
        {
            throw new ArgumentException("Canvas resolution must be positive.", nameof(timeline));
        }

        // Frame rates must match exactly, since every rate in the graph is the canvas rate.
        if (timeline.Canvas.FrameRate != profile.FrameRate)
        {
            throw new ArgumentException("Timeline canvas must match the encoding profile's frame rate.", nameof(profile));
        }

        // A canvas other than the profile's frame must fit inside it and have even sides.
        if (canvas != profile.Resolution &&
            (canvas.Width > profile.Resolution.Width ||
             canvas.Height > profile.Resolution.Height))
        {
            throw new ArgumentException($"Timeline canvas {canvas} does not fit the encoding profile's {profile.Resolution} frame.", nameof(profile));
        }

        // Odd sides would not centre exactly inside the frame and would not suit yuv420p's chroma
        // halving.
        if (canvas != profile.Resolution && (canvas.Width % 2 != 0 || canvas.Height % 2 != 0))
        {
            throw new ArgumentException($"A timeline canvas smaller than the encoding profile's frame must have even sides; it is {canvas}.", nameof(profile));
        }

        foreach (var visualElement in timeline.VisualElements)
        {
            if (visualElement.Lifetime.Begin < TimeSpan.Zero || visualElement.Lifetime.Duration <= TimeSpan.Zero)
            {
                throw new ArgumentException("Visual element lifetimes must be positive intervals.", nameof(timeline));
            }

            if (visualElement.Source is MediaSource.VideoFile video && video.Rate <= 0f)
            {
                throw new ArgumentException("Video source rates must be positive.", nameof(timeline));
            }

            if (visualElement.Source is MediaSource.VideoFile playback && playback.Lead < TimeSpan.Zero)
            {
                throw new ArgumentException("A video's lead cannot be negative.", nameof(timeline));
            }

            if (visualElement.Source is MediaSource.VideoFrame held && held.Position < TimeSpan.Zero)
            {
                throw new ArgumentException("A held video frame's position cannot be negative.", nameof(timeline));
            }

            if (visualElement.SourceViewport is { } viewport &&
                (viewport.Width <= 0f || viewport.Height <= 0f ||
                 viewport.X < 0f || viewport.Y < 0f ||
                 viewport.X + viewport.Width > 1.0001f || viewport.Y + viewport.Height > 1.0001f))
            {
                throw new ArgumentException("Source viewports must be normalized sub-rectangles of the frame.", nameof(timeline));
            }

            if (visualElement.Backdrop is { } effect)
            {
                // A backdrop effect's source is its region mask image, its bounds and opacity are
                // constant, its strength is bounded, and it carries no blend mode.
                if (visualElement.Source is not MediaSource.ImageFile)
                {
                    throw new ArgumentException("A backdrop effect's source is its region mask image.", nameof(timeline));
                }

                if (effect.Strength <= 0f || effect.Strength > 1024f)
                {
                    throw new ArgumentException("A backdrop effect's strength must be between 0 and 1024 canvas pixels.", nameof(timeline));
                }

                // A backdrop must have opacity exactly 1, with no margin, unlike the 0.001 margin
                // in OpacityFilters.
                if (!visualElement.Bounds.IsConstant || !visualElement.Opacity.IsConstant || visualElement.Opacity.Keyframes[0].Value != 1f)
                {
                    throw new NotSupportedException("A backdrop effect's bounds and strength cannot animate (an opacity ramp on an Obscure/Focus is not lowered).");
                }

                if (visualElement.BlendMode != TimelineBlendMode.Normal)
                {
                    throw new NotSupportedException("A backdrop effect cannot carry a blend mode.");
                }
            }

            if (visualElement.MaskPath is not null)
            {
                // A masked element needs constant bounds and the Stretch layout, and is neither a
                // backdrop effect nor blended.
                if (!visualElement.Bounds.IsConstant || visualElement.Layout != LayoutMode.Stretch)
                {
                    throw new NotSupportedException("A masked element needs constant bounds and the Stretch layout (the mask crop and the frame must match).");
                }

                if (visualElement.Backdrop is not null || visualElement.BlendMode != TimelineBlendMode.Normal)
                {
                    throw new NotSupportedException("A masked element cannot also be a backdrop effect or blended.");
                }
            }

            if (visualElement.BlendMode != TimelineBlendMode.Normal)
            {
                // A blended element is a still with constant bounds and opacity, in a blend mode
                // that has an ffmpeg name.
                if (visualElement.Source is not MediaSource.ImageFile)
                {
                    throw new NotSupportedException("A blended element must be a still (an animated blended annotation is not lowered).");
                }

                if (!visualElement.Bounds.IsConstant || !visualElement.Opacity.IsConstant)
                {
                    throw new NotSupportedException("A blended element's bounds and opacity cannot animate.");
                }

                // Called only for its exception, so an unnamed blend mode fails before any graph
                // is built.
                BlendModeName(visualElement.BlendMode);
            }

            foreach (var boundsKeyframe in visualElement.Bounds.Keyframes)
            {
                // Ramps over 5 s are refused, which limits the number of per-frame keyframes in
                // SteppedRampBounds.
                if (boundsKeyframe.Ramp is { Duration: var duration } && duration > TimeSpan.FromSeconds(5))
                {
                    throw new NotSupportedException("Bounds ramps longer than 5 seconds are not lowered — author shorter transitions.");
                }

                if (boundsKeyframe.Ramp is not null && visualElement.Source is MediaSource.PipeVideo)
                {
                    throw new NotSupportedException("Animated bounds are not supported on pipe sources.");
                }
            }
        }

        // The frame phase lies within the timeline.
        if (timeline.FramePhase < TimeSpan.Zero || timeline.FramePhase >= timeline.Duration)
        {
            throw new ArgumentException("A timeline's first frame must stand within it.", nameof(timeline));
        }

        if (timeline.FrameCount is { } fc && fc < 1)
        {
            throw new ArgumentException("A timeline renders at least one frame.", nameof(timeline));
        }

        foreach (var audioElement in timeline.AudioElements)
        {
            if (audioElement.Lifetime.Begin < TimeSpan.Zero || audioElement.Lifetime.Duration <= TimeSpan.Zero)
            {
                throw new ArgumentException("Audio element lifetimes must be positive intervals.", nameof(timeline));
            }

            if (audioElement.Source is MediaSource.VideoFile video && video.Rate <= 0f)
            {
                throw new ArgumentException("Audio source rates must be positive.", nameof(timeline));
            }

            if (audioElement.Source is MediaSource.PipeVideo)
            {
                throw new NotSupportedException("Pipe sources carry no audio.");
            }

            if (audioElement.Source is MediaSource.VideoFrame)
            {
                throw new NotSupportedException("A held video frame carries no audio.");
            }

            if (!audioElement.Gain.IsConstant)
            {
                throw new NotSupportedException("Gain envelopes are not yet lowered (Opal M0 supports constant gain only).");
            }
        }

        if (timeline.EntranceWipe is { } transition &&
            (transition.Duration <= TimeSpan.Zero || transition.Duration > timeline.Duration))
        {
            throw new ArgumentException("An entrance wipe must have a positive duration within the timeline.", nameof(timeline));
        }
    }

    /// <summary>
    /// Invariant culture with at most three decimals, so 1.23456 s becomes "1.235" and 2 s becomes
    /// "2".
    /// </summary>
    static string Seconds(TimeSpan time) => time.TotalSeconds.ToStringInvariant("0.###");
}
