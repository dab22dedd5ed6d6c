/*
 * Builds ffmpeg argument strings, without the program name, from engine parameters. Serialize
 * picks one of four builders by task: a stream-copy concat, a single-layer audio extract, a
 * multi-layer video composition, or an image-sequence encode. The video path probes each layer's
 * source through the media context and adds seek and hardware-decode options per input. It then
 * chooses or synthesizes a base video layer and an audio source, and GetFilters builds a
 * filter_complex graph that trims, scales, pads and time-overlays every layer state onto that
 * base. EncodeVideo may write VideoAspect back into the caller's parameters, and GetFilters
 * requires it to be set.
 */
using System.Linq;
using System.Text;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Spatial;
using static OblaRo.Media.FFmpegAudiovisualEncoder;

namespace OblaRo.Media;

internal partial class CommandBuilder
{
    /// <summary>
    /// Throws ArgumentException when there is no output path, and for Concatenate and EncodeAudio
    /// when the first input or layer is missing. Any task not covered by the switch returns null.
    /// </summary>
    internal static string Serialize(EngineParameters engineParameters, IMediaContext mediaContext)
    {
        var p = engineParameters;

        // Checked before the switch, so every task needs an output path, including tasks that end
        // up returning null.
        var outputFilePath = p.OutputFile?.Path ?? throw new ArgumentException("No output path specified.");

        switch (p.Task)
        {
            case FFmpegTask.Concatenate:

                // For concatenation the first input path is the concat list file, not a media
                // file.
                var concatFilePath =
                    p.InputPaths.FirstOrDefault() ?? throw new ArgumentException("No input path specified.");

                return Concatenate(concatFilePath, outputFilePath);

            case FFmpegTask.EncodeAudio:

                var layer = p.Layers.FirstOrDefault() ?? throw new ArgumentException("No layers specified.");
                return EncodeAudio(layer, outputFilePath, p.ConversionOptions);

            case FFmpegTask.EncodeVideo:
                return EncodeVideo(p.Layers, outputFilePath, p.ConversionOptions, p.Devices, mediaContext);

            case FFmpegTask.EncodeImages:
                var firstInputPath = p.InputPaths[0];
                return EncodeImages(firstInputPath, outputFilePath, p.ConversionOptions, p.Devices);
        }

        return null;
    }

    /// <summary>
    /// "-f concat" reads the list file, "-safe 0" lets its entries use any path, and "-c copy"
    /// remuxes without re-encoding, so all listed segments must share codecs.
    /// </summary>
    private static string Concatenate(string concatFilePath, string outPath)
    {
        var b = new StringBuilder();
        b.AppendFormat(" -f concat -safe 0 -i \"{0}\" ", concatFilePath);
        b.AppendFormat(" -c copy \"{0}\" ", outPath);

        return b.ToString();
    }

    /// <summary>
    /// Extracts one layer's audio over its SourceRange. The -ss is placed before -i so it seeks the
    /// input, and -t limits how much is written. For example, a range of 5–12 s gives -ss "5" and
    /// -t 7.
    /// </summary>
    private static string EncodeAudio(
        AudiovisualLayer layer,
        string outputFilePath,
        AudiovisualEncodingParameters param)
    {
        var b = new StringBuilder();

        b.Append(" -y -hide_banner ");

        // A range starting at zero needs no seek, so none is emitted.
        if (layer.SourceRange.Begin > TimeSpan.Zero)
            b.Append($" -ss \"{layer.SourceRange.Begin.TotalSeconds.ToStringInvariant()}\" ");

        b.Append($" -i \"{layer.SourcePath}\" ");
        // The trailing "?" makes the map optional, so a source without audio does not abort the
        // mapping.
        b.Append(" -map 0:a:0? ");
        b.Append($" -t {layer.SourceRange.Duration.TotalSeconds.ToStringInvariant()} ");

        // Only AAC forces a container ("mp4"). For an unmapped audio codec neither -f nor -c:a is
        // written, and ffmpeg chooses from the output file's extension.
        if (TryGetAudioCodecParam(param, out var codec, out var containerFormat))
        {
            if (!string.IsNullOrEmpty(containerFormat))
                b.Append($" -f {containerFormat} ");

            b.Append($" -c:a {codec} ");
        }

        if (param.AudioBitsPerSecond.HasValue)
            b.Append($" -b:a {param.AudioBitsPerSecond} ");

        if (param.AudioSamplesPerSecond.HasValue)
            b.Append($" -ar {param.AudioSamplesPerSecond} ");

        if (param.AudioChannels.HasValue)
            b.Append($" -ac {param.AudioChannels} ");

        b.Append($" \"{outputFilePath}\" ");

        return b.ToString();
    }

    /// <summary>
    /// Inputs are added in a fixed order: one per layer with a non-null SourcePath, in list order,
    /// then a lavfi black canvas if no base layer fits, then an anullsrc if no layer has audio.
    /// GetFilters and GetInputIndex depend on this order to address streams by input number.
    /// </summary>
    private static string EncodeVideo(
        IReadOnlyList<AudiovisualLayer> layers,
        string outputFilePath,
        AudiovisualEncodingParameters param,
        FFmpegDevices devices,
        IMediaContext mediaContext)
    {
        var b = new StringBuilder();
        // Becomes the longest SourceRange duration among trimmable layers and a lone image layer.
        // It later sets -t and the overlay time windows.
        var totalDuration = TimeSpan.Zero;

        if (layers.Count == 0)
            throw new InvalidOperationException("No inputs specified.");

        b.Append(" -y -hide_banner ");

        foreach (var layer in layers)
        {
            // A layer without a source gets no -i, and GetInputIndex skips such layers so later
            // input numbers stay aligned.
            if (layer.SourcePath is null)
                continue;

            var layerSourceInfo = mediaContext.AudiovisualProbe.GetMediaInfo(layer.SourcePath);

            // The input seek lands up to 10 s before the clip start (see TryGetStreamRange). The
            // trim filters in GetFilters then cut the exact clip from that point.
            if (TryGetStreamRange(layer, out var loadRange, out _, out _, layerSourceInfo))
            {
                b.Append($" -ss {loadRange.Begin.TotalSeconds.ToStringInvariant("0.###")} ");

                if (layer.SourceRange.Duration > totalDuration)
                    totalDuration = layer.SourceRange.Duration;
            }

            // A lone still image is read at the requested frame rate, or at the NTSC constant when
            // none is set. This lets it produce frames for the whole duration.
            if (layers.Count == 1 && layer.Type == AudiovisualLayerType.Image)
            {
                var fps = param.VideoFramesPerSecond?.Quotient ?? FrameRates.Ntsc.Quotient;

                b.Append($" -framerate {fps.ToStringInvariant("0.######")} ");

                if (layer.SourceRange.Duration > totalDuration)
                    totalDuration = layer.SourceRange.Duration;
            }

            // Input options apply to the next -i, so the hwaccel flags must come before it.
            if (TryGetInputHwAccelArg(layer.Type, devices, out var hwAccelArg))
                b.Append(hwAccelArg);

            b.Append($" -i \"{layer.SourcePath}\" ");
        }

        // The base layer is the first video layer with exactly one state that spans the whole
        // duration (or has no duration), has a source, and yields a scale filter. That means
        // non-empty bounds and not hidden.
        var baseLayer = layers.FirstOrDefault(l =>
        {
            return l.HasVideo
                   && l.States.Count == 1
                   && (l.States[0].Duration is null || l.States[0].Duration == totalDuration)
                   && l.SourcePath is not null
                   && TryGetScaleFilter(l.States[0], mediaContext.AudiovisualProbe.GetMediaInfo(l.SourcePath), out _);
        });

        // When no output aspect was requested, it is taken from the base layer's probed display
        // aspect, falling back to the stream aspect.
        if (param.VideoAspect == Aspect.Empty && baseLayer?.SourcePath is { } primaryLayerPath)
        {
            var layerSourceInfo = mediaContext.AudiovisualProbe.GetMediaInfo(primaryLayerPath);

            if ((layerSourceInfo.VideoStream?.DisplayAspect ?? layerSourceInfo.VideoStream?.Aspect) is { } aspect)
                param.VideoAspect = aspect;
        }

        // With no usable base, a black color input at the default resolution is added after the
        // layer inputs. A placeholder Gap layer that is not in the list stands in as the base.
        // GetFilters detects this case with layers.Contains.
        if (baseLayer is null)
        {
            if (param.VideoAspect == Aspect.Empty)
                param.VideoAspect = Constants.CanvasAspectDefault;

            var resolution = param.GetDefaultResolution();

            b.Append($" -f lavfi -i color=c=black:s={resolution.Width}x{resolution.Height} ");

            baseLayer = new AudiovisualLayer(new TimeRange(TimeSpan.Zero, totalDuration), AudiovisualLayerType.Gap);
        }

        // Likewise a silent anullsrc input and a placeholder layer are used when no layer carries
        // audio.
        var firstAudioLayer = layers.FirstOrDefault(l => l.HasAudio);

        if (firstAudioLayer is null)
        {
            b.Append(" -f lavfi -i anullsrc ");

            firstAudioLayer = new AudiovisualLayer(new TimeRange(TimeSpan.Zero, totalDuration), AudiovisualLayerType.Unknown);
        }

        var filters = GetFilters(layers, baseLayer, firstAudioLayer, totalDuration, param, out var audioOutput, out var videoOutput, mediaContext);

        b.Append($" -filter_complex \"{filters}\" ");

        if (videoOutput is not null)
            b.Append($" -map \"{videoOutput}\" ");

        if (audioOutput is not null)
            b.Append($" -map \"{audioOutput}\" ");

        // Cuts the output to the longest clip. A zero duration omits -t.
        if (totalDuration > TimeSpan.Zero)
            b.Append($" -t {totalDuration.TotalSeconds.ToStringInvariant("0.###")} ");

        // Throws when either the video or the audio encoding has no ffmpeg codec name.
        if (!TryGetCodecParams(param, devices, out var vcodec, out var acodec))
            throw new Exception("Unsupported audio/video encoding.");

        if (param.AudioSamplesPerSecond.HasValue)
            b.Append($" -ar {param.AudioSamplesPerSecond}");

        if (param.AudioChannels.HasValue)
            b.Append($" -ac {param.AudioChannels}");

        if (param.VideoBitsPerSecond.HasValue)
            b.Append($" -b:v {param.VideoBitsPerSecond} ");

        if (param.AudioBitsPerSecond.HasValue)
            b.Append($" -b:a {param.AudioBitsPerSecond} ");

        b.Append($" -c:v {vcodec} -preset fast ");
        b.Append($" -c:a {acodec} ");
        // Forces 4:2:0 chroma, which the hardware and software H.264/HEVC encoders all accept.
        b.Append(" -pix_fmt yuv420p ");

        // Tags HEVC output as hvc1 instead of ffmpeg's default hev1 sample entry.
        if (param.VideoEncoding is VideoCodec.H265)
            b.Append(" -tag:v hvc1 ");

        b.Append($" \"{outputFilePath}\" ");

        return b.ToString();
    }

    /// <summary>
    /// Builds the graph in three passes over the layers. Pass one writes per-layer trim/fps chains
    /// labelled [vN] and trim/resample chains labelled [aN]. Pass two splits each visible video
    /// layer into one branch per scalable state, plus one extra branch for the base. Each branch is
    /// scaled and padded to [vN-S], and the base branch goes to [vBase]. Pass three chains overlays
    /// onto [vBase] within each state's time window. Filters are joined with "; ", and the final
    /// labels are returned through the out parameters.
    /// </summary>
    private static string GetFilters(
        IReadOnlyList<AudiovisualLayer> layers,
        AudiovisualLayer videoBaseLayer,
        AudiovisualLayer audioLayer,
        TimeSpan totalDuration,
        AudiovisualEncodingParameters param,
        out string? audioOutput,
        out string? videoOutput,
        IMediaContext mediaContext)
    {
        var filterList = new List<string>();

        audioOutput = null;
        videoOutput = null;

        var baseOutput = "[vBase]";

        if (param.VideoAspect == Aspect.Empty)
            throw new Exception("No aspect ratio set for output.");

        var resolution = param.GetDefaultResolution();
        var outputExtent = new ExtentI(resolution.Width, resolution.Height);

        // Labels use the position in the full list, counting skipped layers, while stream
        // references use GetInputIndex. Pass two reads [vN] from pass one under the same N.
        var layerIndex = -1;

        // Handle audio output and inputs first so that the a0 output will be audio from the first layer.

        foreach (var layer in layers)
        {
            layerIndex++;

            if (layer.States.Count == 0 || layer.SourcePath is null)
                continue;

            var layerSourceInfo = mediaContext.AudiovisualProbe.GetMediaInfo(layer.SourcePath);

            // A video chain is only made if at least one state is visible, matching the skip
            // condition in pass two.
            var hasVideo = layer.HasVideoOrImage && layer.States.Any(s => !s.IsVideoHidden);

            var isTrimmed = TryGetStreamRange(
                layer,
                out var layerStreamRange,
                out var videoTrimRange,
                out var audioTrimRange,
                layerSourceInfo);

            if (hasVideo)
            {
                List<string> layerVideoFilters = new();

                if (isTrimmed)
                {
                    // Trim times are relative to the seeked input. For a clip at 30–40 s the input
                    // starts at 20 s, so the trim is 10:20. setpts then restarts timestamps at
                    // zero so the overlay windows count from the start.
                    layerVideoFilters.Add("trim=" +
                                          videoTrimRange.Begin.TotalSeconds.ToStringInvariant("0.###") + ":" +
                                          videoTrimRange.End.TotalSeconds.ToStringInvariant("0.###"));
                    layerVideoFilters.Add("setpts=PTS-STARTPTS");
                }

                if (param.VideoFramesPerSecond is not null)
                    layerVideoFilters.Add($"fps='fps={param.VideoFramesPerSecond}'");

                // A "null" passthrough keeps the [vN] label in place for the split even when no
                // trim or fps applies, as for an image layer.
                if (layerVideoFilters.Count == 0)
                    layerVideoFilters.Add("null");

                if (layerVideoFilters.Count > 0)
                    filterList.Add($"[{GetInputIndex(layers, layerIndex)}:v] {layerVideoFilters.Join(", ")} [v{layerIndex}]");
            }

            if (layer.HasAudio)
            {
                List<string> layerAudioFilters = new();

                if (isTrimmed)
                {
                    // The audio trim can run up to 3 s past the video end, as computed by
                    // TryGetStreamRange.
                    layerAudioFilters.Add($"atrim=" +
                                          audioTrimRange.Begin.TotalSeconds.ToStringInvariant("0.###") +
                                          ":" +
                                          audioTrimRange.End.TotalSeconds.ToStringInvariant("0.###"));
                    layerAudioFilters.Add("asetpts=PTS-STARTPTS");
                }

                if (param.AudioSamplesPerSecond is not null)
                    layerAudioFilters.Add($"aresample={param.AudioSamplesPerSecond}");

                // Without any audio filter no [aN] label is made, so such a layer cannot become
                // audioOutput.
                if (layerAudioFilters.Count > 0)
                {
                    var layerAudioOutputName = $"[a{layerIndex}]";
                    filterList.Add($"[{GetInputIndex(layers, layerIndex)}:a] {layerAudioFilters.Join(", ")} {layerAudioOutputName}");
                    // ??= keeps the label of the first layer that produced one.
                    audioOutput ??= layerAudioOutputName;
                }
            }
        }

        layerIndex = -1;

        foreach (var layer in layers)
        {
            var stateIndex = -1;

            layerIndex++;

            if (layer.States.Count == 0
                || layer.SourcePath is null
                || !layer.HasVideoOrImage)
                continue;

            var layerSourceInfo = mediaContext.AudiovisualProbe.GetMediaInfo(layer.SourcePath);

            // Used only to skip layers whose states are all hidden. The loops below walk every
            // state so that stateIndex matches positions in layer.States.
            var layerStates = layer.States.Where(s => !s.IsVideoHidden).ToReadOnly();

            if (layerStates.Count == 0)
                continue;

            var totalStateCount = layer.States.Count;

            // The base layer needs one extra split branch for its full-frame copy that feeds
            // [vBase].
            if (ReferenceEquals(layer, videoBaseLayer))
                totalStateCount++;

            var layerOutputName = $"[v{layerIndex}]";
            List<string> scaleOutputs = new();

            foreach (var state in layer.States)
            {
                stateIndex++;

                // Only states that yield a scale filter get a branch. For example, a base layer
                // with one state gives [vs0-0][vs0-1] and split=2. For a non-base layer with
                // states 0 and 2 visible, the outputs are [vs1-0][vs1-2].
                if (TryGetScaleFilter(state, layerSourceInfo, out _))
                    scaleOutputs.Add($"[vs{layerIndex}-{stateIndex}]");
            }

            if (ReferenceEquals(layer, videoBaseLayer))
                scaleOutputs.Add($"[vs{layerIndex}-{stateIndex + 1}]");

            filterList.Add($"{layerOutputName} split={scaleOutputs.Count} {scaleOutputs.Join("")}");


            stateIndex = -1;

            foreach (var state in layer.States)
            {
                stateIndex++;

                // Each state is scaled to its bounds and padded onto a full-output transparent
                // canvas at its position. The overlay at 0:0 then places it correctly.
                var padOutput = (ExtentI?)outputExtent;

                if (TryGetScaleFilter(state, padOutput, layerSourceInfo, out var filter))
                    filterList.Add($"[vs{layerIndex}-{stateIndex}] {filter} [v{layerIndex}-{stateIndex}]");
            }

            if (ReferenceEquals(layer, videoBaseLayer))
            {
                var baseState = layer.States.FirstOrDefault();

                // The base copy reuses the first state's scale and pad. totalStateCount - 1 equals
                // the extra branch index added above.
                if (!TryGetScaleFilter(baseState, outputExtent, layerSourceInfo, out var baseFilter))
                    throw new Exception("Failed to create base layer scale/pad filter.");

                filterList.Add($"[vs{layerIndex}-{totalStateCount - 1}] {baseFilter} {baseOutput}");
            }
        }

        // The synthesized black canvas is the first input after all sourced layers, so
        // GetInputIndex with layers.Count gives its number. It gets the same timestamp reset and
        // fps as the layer chains.
        if (!layers.Contains(videoBaseLayer))
        {
            var baseLayerInputName = $"[{GetInputIndex(layers, layers.Count)}:v]";

            var baseFilter = "setpts=PTS-STARTPTS";

            if (param.VideoFramesPerSecond is not null)
                baseFilter += $",fps='fps={param.VideoFramesPerSecond}'";

            filterList.Add($"{baseLayerInputName} {baseFilter} {baseOutput}");
        }

        // The silent audio input follows the canvas input when one was added, hence the extra
        // increment. The label refers to the input stream directly rather than to a filter output.
        if (!layers.Contains(audioLayer))
        {
            var layerIndexWithBaseLayer = GetInputIndex(layers, layers.Count);

            if (!layers.Contains(videoBaseLayer))
                layerIndexWithBaseLayer++;

            audioOutput = $"{layerIndexWithBaseLayer}:a";
        }

        var currentBase = baseOutput;

        layerIndex = -1;

        foreach (var layer in layers)
        {
            var stateIndex = -1;
            // States play back to back. offset is the start of the current state on the output
            // timeline.
            var offset = TimeSpan.Zero;

            layerIndex++;

            if (layer.States.Count == 0
                || !layer.HasVideoOrImage)
                continue;

            foreach (var state in layer.States)
            {
                stateIndex++;

                // Example: with a total of 10 s and states of 4 s and null duration, the first
                // overlay is enabled for 0–4 and the second for 4–10.
                var remaining = totalDuration - offset;

                if (!state.IsVideoHidden && TryGetOverlayFilter(state, offset, remaining, out var overlayFilter))
                {
                    var videoStateInput = $"[v{layerIndex}-{stateIndex}]";
                    var baseOutputName = $"[vo{layerIndex}-{stateIndex}]";

                    filterList.Add($"{currentBase}{videoStateInput} {overlayFilter} {baseOutputName}");
                    currentBase = baseOutputName;
                }

                // offset also advances past hidden or empty-bounds states, so later states keep
                // their timeline positions.
                offset += state.Duration ?? remaining;
            }
        }

        // With no overlays the output is the plain [vBase].
        videoOutput = currentBase;

        return filterList.Join("; ");
    }

    /// <summary>
    /// Returns the ffmpeg input number of the layer at layerIndex by counting earlier layers that
    /// have a source. For [A(src), B(null), C(src)], C is input 1. Passing layers.Count yields the
    /// number of the first generated input.
    /// </summary>
    private static int GetInputIndex(IReadOnlyList<AudiovisualLayer> layers, int layerIndex)
    {
        return layers.Take(layerIndex).Count(l => l.SourcePath is not null);
    }

    /// <summary>
    /// Because the padding already positions the state, the overlay covers the whole frame at 0:0.
    /// "enable" limits it to offset through offset plus duration. A state with empty bounds gets no
    /// overlay and returns false.
    /// </summary>
    private static bool TryGetOverlayFilter(AudiovisualLayerState state, TimeSpan offset, TimeSpan remaining, out string filter)
    {
        var bounds = state.Bounds ?? default;

        if (bounds.IsEmpty)
        {
            filter = string.Empty;
            return false;
        }

        var duration = state.Duration ?? remaining;

        var enableStart = offset.TotalSeconds;
        var enableEnd = offset.TotalSeconds + duration.TotalSeconds;

        filter = $"overlay=x=0:y=0:enable='between(t,{enableStart.ToStringInvariant("0.###")},{enableEnd.ToStringInvariant("0.###")})'";
        return true;
    }

    /// <summary>
    /// Applies no padding. The callers use this overload only to test whether a state yields a
    /// scale filter.
    /// </summary>
    private static bool TryGetScaleFilter(AudiovisualLayerState state, IAudiovisualInfo layerSourceInfo, out string filter)
    {
        return TryGetScaleFilter(state, default, layerSourceInfo: layerSourceInfo, out filter);
    }

    /// <summary>
    /// Returns false for a null, hidden or empty-bounds state. With a viewport that differs from
    /// the source resolution by more than 1, the filter crops to the viewport and then scales to
    /// fill the bounds. Otherwise it fits the source aspect inside the bounds and centres it.
    /// setsar=1/1 makes pixels square so later overlays line up, and the optional pad places the
    /// result on a transparent canvas of the output size.
    /// </summary>
    private static bool TryGetScaleFilter(
        AudiovisualLayerState state,
        ExtentI? padToOutput,
        IAudiovisualInfo layerSourceInfo,
        out string filter)
    {
        var bounds = state?.Bounds ?? default;

        if (bounds.IsEmpty || (state?.IsVideoHidden ?? true))
        {
            filter = string.Empty;
            return false;
        }

        var cropFilter = string.Empty;

        var viewport = state.Viewport?.Bounds ?? default;

        var displayResolution = layerSourceInfo.VideoStream?.Resolution ?? SizeI.Empty;

        // A viewport equal to the full frame within the tolerance is treated as no crop.
        var crop = viewport.IsEmpty == false
                   && viewport.Size.ToSizeI().IsEquivalent(displayResolution, Tolerance.Offset(1f)) == false;

        if (crop)
        {
            cropFilter = $"crop={(int)viewport.Width}:{(int)viewport.Height}:{(int)viewport.X}:{(int)viewport.Y},";
        }
        else
        {
            // Falls back to a ratio of 1 when the source has no video stream.
            var streamAspectRatio = layerSourceInfo.VideoStream?.DisplayAspect?.Ratio ?? (layerSourceInfo.VideoStream?.Aspect.Ratio ?? 1);

            // Example: for a 2:1 source in 1000x1000 bounds at 0,0, the height becomes 500 and y
            // becomes 250. For a 4:3 source in 1920x1080 bounds, the else branch gives width 1440
            // and x 240.
            if (streamAspectRatio > bounds.Aspect.Ratio)
            {
                var m = bounds.Width;
                var n = (int)(bounds.Width / streamAspectRatio);
                var o = bounds.X;
                var p = bounds.Y + ((bounds.Height - n) / 2);

                bounds = new ExtentI(o, p, m, n);
            }
            else
            {
                var m = (int)(bounds.Height * streamAspectRatio);
                var n = bounds.Height;
                var o = bounds.X + ((bounds.Width - m) / 2);
                var p = bounds.Y;

                bounds = new ExtentI(o, p, m, n);
            }
        }

        var padFilter = string.Empty;

        // The fully transparent fill leaves the area outside the state's bounds see-through, so
        // lower layers show through the overlay.
        if (padToOutput is not null)
        {
            // https://ffmpeg.org/ffmpeg-filters.html#pad
            // https://www.ffmpeg.org/ffmpeg-utils.html#color-syntax
            padFilter = $",pad={padToOutput.Value.Width}:{padToOutput.Value.Height}:{bounds.X}:{bounds.Y}:color=#00000000";
        }

        filter = $"{cropFilter}scale=w={bounds.Width}:h={bounds.Height},setsar=1/1{padFilter}";

        return true;
    }

    /// <summary>
    /// Encodes an image sequence, given as a search pattern, into H.264 at the requested frame rate
    /// or the NTSC constant. The parameters are cloned before VideoEncoding is forced to H264, so
    /// the caller's copy is unchanged. Only the video codec from the lookup is used.
    /// </summary>
    private static string EncodeImages(
        string imageSearchPathPattern,
        string outputFilePath,
        AudiovisualEncodingParameters param,
        FFmpegDevices devices)
    {
        var frameRate = param.VideoFramesPerSecond?.Quotient ?? FrameRates.Ntsc.Quotient;

        var imageParam = param.Clone(false);

        imageParam.VideoEncoding = VideoCodec.H264;

        const string hwAccelParams = "";

        TryGetCodecParams(imageParam, devices, out var vcodec, out _);

        var videoCodec = $" -c:v {vcodec} -preset fast -pix_fmt yuv420p ";

        return $" -y -hide_banner {hwAccelParams} -framerate {frameRate.ToStringInvariant("0.######")} " +
               $" -i \"{imageSearchPathPattern}\" {videoCodec} \"{outputFilePath}\" ";
    }

    /// <summary>
    /// Maps the video encoding and the encoder device to an ffmpeg encoder name. H264 and H265 use
    /// the AMF, MediaFoundation, NVENC or QSV encoder for those devices and the generic name
    /// otherwise. MPEG-1 and WMV ignore the device. Returns true only when both the video and the
    /// audio names are non-empty.
    /// </summary>
    private static bool TryGetCodecParams(
        AudiovisualEncodingParameters p,
        FFmpegDevices devices,
        out string vcodec,
        out string acodec
    )
    {
        vcodec = string.Empty;

        switch (p.VideoEncoding)
        {
            case VideoCodec.H264:
                if (devices.Encoder == FFmpegEncodeDevice.AmdAmf)
                {
                    vcodec = "h264_amf";
                    break;
                }

                if (devices.Encoder == FFmpegEncodeDevice.MediaFoundation)
                {
                    vcodec = "h264_mf";
                    break;
                }

                if (devices.Encoder == FFmpegEncodeDevice.Nvenc)
                {
                    vcodec = "h264_nvenc";
                    break;
                }

                if (devices.Encoder == FFmpegEncodeDevice.IntelQsv)
                {
                    vcodec = "h264_qsv";
                    break;
                }

                vcodec = "h264";
                break;

            case VideoCodec.H265:
                if (devices.Encoder == FFmpegEncodeDevice.AmdAmf)
                {
                    vcodec = "hevc_amf";
                    break;
                }

                if (devices.Encoder == FFmpegEncodeDevice.MediaFoundation)
                {
                    vcodec = "hevc_mf";
                    break;
                }

                if (devices.Encoder == FFmpegEncodeDevice.Nvenc)
                {
                    vcodec = "hevc_nvenc";
                    break;
                }

                if (devices.Encoder == FFmpegEncodeDevice.IntelQsv)
                {
                    vcodec = "hevc_qsv";
                    break;
                }

                vcodec = "hevc";
                break;

            case VideoCodec.Mpeg1:
                vcodec = "mpeg1video";
                break;

            case VideoCodec.Wmv:
                vcodec = "wmv2";
                break;
        }

        if (!TryGetAudioCodecParam(p, out acodec, out _))
            return false;

        return acodec.Length > 0 && vcodec.Length > 0;
    }

    /// <summary>
    /// Maps the audio encoding to an ffmpeg codec name. Only AAC also supplies a container, which
    /// EncodeAudio passes as -f. An unlisted encoding returns false with both outputs empty.
    /// </summary>
    private static bool TryGetAudioCodecParam(
        AudiovisualEncodingParameters p,
        out string acodec,
        out string containerFormat
    )
    {
        acodec = string.Empty;
        containerFormat = string.Empty;

        switch (p.AudioEncoding)
        {
            case AudioCodec.Aac:
                acodec = "aac";
                containerFormat = "mp4";
                break;

            case AudioCodec.Mp2:
                acodec = "mp2";
                break;

            case AudioCodec.Win7:
                acodec = "wmav2";
                break;

            case AudioCodec.Pcm:
                acodec = "pcm_s16le";
                break;
        }

        return acodec.Length > 0;
    }

    /// <summary>
    /// The input options that decode a layer on the devices' decoder, e.g. " -hwaccel cuda
    /// -hwaccel_output_format cuda "; none for still images or a software decoder.
    /// </summary>
    private static bool TryGetInputHwAccelArg(AudiovisualLayerType layerType, FFmpegDevices devices, out string hwAccelArg)
    {
        // Decoder devices without a case here get null, and then no -hwaccel is added.
        var hwaccel = devices.Decoder switch
        {
            FFmpegDecodeDevice.Auto => "auto",
            FFmpegDecodeDevice.Cuda => "cuda",
            FFmpegDecodeDevice.D3d11va => "d3d11va",
            FFmpegDecodeDevice.Dxva2 => "dxva2",
            FFmpegDecodeDevice.OpenCl => "opencl",
            FFmpegDecodeDevice.IntelQsv => "qsv",
            FFmpegDecodeDevice.Vulkan => "vulkan",
            _ => null,
        };

        // Still images never get a hardware decoder.
        if (hwaccel is null || layerType == AudiovisualLayerType.Image)
        {
            hwAccelArg = string.Empty;
            return false;
        }

        hwAccelArg = $" -hwaccel {hwaccel} ";
        // With CUDA output format the decoded frames stay in GPU memory.
        if (devices.DecoderOutputFormat == FFmpegDecodeOutputFormat.Cuda)
            hwAccelArg += "-hwaccel_output_format cuda ";
        return true;
    }

    /// <summary>
    /// Returns false for images, which have no time range. For media it seeks up to 10 s before the
    /// clip and makes the trim windows relative to that point. The audio window extends up to 3 s
    /// past the clip end, capped by the source duration. Example: a clip at 30–40 s in a 60 s
    /// source gives a stream range of 20–40, a video trim of 10–20 and an audio trim of 10–23. A
    /// clip at 4–9 s in a 10 s source gives 0–9, 4–9 and 4–10.
    /// </summary>
    private static bool TryGetStreamRange(
        AudiovisualLayer layer,
        out TimeRange streamRange,
        out TimeRange videoTrimRange,
        out TimeRange audioTrimRange,
        IAudiovisualInfo layerSourceInfo)
    {
        if (layer.Type == AudiovisualLayerType.Image)
        {
            streamRange = TimeRange.Empty;
            videoTrimRange = TimeRange.Empty;
            audioTrimRange = TimeRange.Empty;
            return false;
        }

        var clip = layer.SourceRange;
        var streamRun = new TimeRange(TimeSpan.Zero, layerSourceInfo.Duration);

        var beginOffset = TimeSpan.FromSeconds(10);

        if (clip.Begin < beginOffset)
            beginOffset = clip.Begin;

        var endOffset = TimeSpan.FromSeconds(3);

        if ((clip.End + endOffset) > streamRun.End)
            endOffset = streamRun.End - clip.End;

        videoTrimRange = new TimeRange(beginOffset, beginOffset + clip.Duration);
        audioTrimRange = new TimeRange(beginOffset, beginOffset + clip.Duration + endOffset);
        streamRange = new TimeRange(clip.Begin - beginOffset, clip.End);

        return true;
    }
}
