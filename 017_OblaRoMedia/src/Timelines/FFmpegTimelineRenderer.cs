/*
 * Renders a timeline to a media file by driving ffmpeg, and also joins rendered scenes and grabs a
 * video's last frame. Render first checks that every file source exists and gives each distinct
 * live source a pipe name. It then loops: select a video encoder, compile the timeline into
 * arguments, run a session, and probe the written file against the profile and the planned
 * duration. A hardware encoder whose run exits with failure is demoted, and the loop plans again
 * with the next selection. Each run gets a fresh session whose diagnostics go to the log folder
 * when that folder resolves.
 */
using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Threading;
namespace OblaRo.Media.Timelines
{
    [ServiceRegistration(CreationPolicy.Shared, typeof(ITimelineRenderer))]
    public sealed class FFmpegTimelineRenderer : ServiceBase, ITimelineRenderer
    {
        /// <summary>
        /// Indented JSON for the timeline dump that is kept beside a failed run's stderr.
        /// </summary>
        static readonly JsonSerializerOptions DumpOptions = new() { WriteIndented = true };

        // How far ffmpeg's output duration may differ from the planned one before
        // the file is considered failed rather than written a beat early.
        internal static readonly TimeSpan DurationTolerance = TimeSpan.FromSeconds(0.35);
        /// <summary>
        /// Resolved once in the constructor, so every session created afterwards runs the same
        /// executable.
        /// </summary>
        readonly string _ffmpegExePath;
        readonly IAudiovisualProbe _probe;
        readonly IEncoderCapabilities _encoders;

        public IFileManager FileManager { get; }
        public FFmpegTimelineRenderer(
            IFileManager fileManager, Lazy<IOblaRoContext> oblaRoContext,
            IAudiovisualProbe probe, IEncoderCapabilities encoders)
                : base(oblaRoContext)
        {
            FileManager = fileManager;
            _probe = probe;
            _encoders = encoders;
            _ffmpegExePath = OblaRoContext.Paths.GetExecutablePath("ffmpeg", "ffmpeg");
        }

        /// <summary>
        /// Render builds a new session on each attempt, so a retry after demotion starts from a
        /// fresh session object.
        /// </summary>
        private FFmpegSession CreateSession() => new(_ffmpegExePath, DiagnosticsFolder);

        /// <summary>Where a failed run leaves its full ffmpeg stderr. None when the
        /// log folder cannot be resolved.</summary>
        string? DiagnosticsFolder
        {
            get
            {
                // Any failure to resolve the folder yields null, so a render still proceeds when
                // diagnostics have nowhere to go.
                try { return OblaRoContext.Paths.LogFolder; }
                catch { return null; }
            }
        }

        /// <summary>The render's timeline as JSON, kept with a failed run's stderr so the
        /// arguments alone can be replayed. Null only when serialising itself fails.</summary>
        internal static string? DumpTimeline(Timeline timeline)
        {
            // Any serialiser exception becomes null, so building the dump never throws out of
            // Render before Run starts.
            try { return JsonSerializer.Serialize(timeline, DumpOptions); }
            catch { return null; }
        }

        public async Task<TimeSpan> Render(
            Timeline timeline, EncodingProfile profile, string outputPath,
            IExecutionStatus status, IPipeSourceProvider? pipeSources = null)
        {
            // Runs before pipe naming, encoder selection and compilation, so a missing file fails
            // without ffmpeg being launched.
            ValidateSources(timeline);

            // One named pipe per distinct live-source stream. The names are fixed here,
            // before compilation, because the plan is pure and cannot allocate them —
            // and a random name cannot appear twice.
            Dictionary<string, string>? pipeNames = null;
            // The map is created lazily and stays null when the timeline has no pipe sources. Keys
            // compare ordinally, so "Cam" and "cam" get separate pipes. For example, two visuals
            // keyed "cam" plus one keyed "screen" give two entries.
            foreach (var visual in timeline.VisualElements)
                if (visual.Source is MediaSource.PipeVideo pipe)
                    if (pipeNames is null || !pipeNames.ContainsKey(pipe.SourceKey))
                        (pipeNames ??= new(StringComparer.Ordinal))
                            .Add(pipe.SourceKey, $"oblaro-{Guid.NewGuid():N}");
            if (pipeNames is not null && pipeSources is null)
                throw new ArgumentException(
                    "The timeline has pipe sources but no pipe source provider was supplied.",
                    nameof(pipeSources));

            var outFolder = Path.GetDirectoryName(outputPath);
            // GetDirectoryName gives null or empty for a bare file name, and then no folder is
            // created.
            if (outFolder is { Length: > 0 })
                FileManager.EnsureFolder(outFolder);

            // A hardware encoder that rejects a real render is demoted and the render is
            // planned again. Only a failed exit demotes: a run that never started cannot
            // tell us the hardware is broken, and one that hung has made no claim either.
            while (true)
            {
                // An audio-only profile gets a null selection, which the catch filter below never
                // matches, so its failures propagate.
                var selection = profile.HasVideo
                    ? await _encoders.Select(profile.VideoCodec!.Value, status.CancellationToken) : null;

                // Compiled again on every pass because the selection may change after a demotion,
                // while the pipe names stay fixed across attempts.
                var plan = TimelineCompiler.Compile(timeline, profile, outputPath, pipeNames, selection);
                var session = CreateSession();
                try
                {
                    await session.Run(plan.Arguments, plan.ExpectedDuration, outputPath, status, plan.Pipes, pipeSources, DumpTimeline(timeline));
                    // Validation failures carry Kind Validation rather than Exit, so they
                    // propagate instead of demoting the encoder.
                    return ValidateOutput(outputPath, profile, plan);
                }
                catch (FFmpegSessionException ex) when (selection is { IsHardware: true }
                                                        && ex.Kind == FFmpegSessionFailure.Exit)
                {
                    Log.Warning($"Render with {selection.Encoder} failed; demoting to the next encoder. {ex.Message}");
                    // After demoting, the loop repeats. It ends only on a successful return or on
                    // an exception that the filter does not catch, such as a software encoder's
                    // failure or an exception thrown by Select.
                    await _encoders.Demote(profile.VideoCodec!.Value, selection, status.CancellationToken);
                }
            }
        }

        /// <summary>
        /// Any probe exception is rewrapped as a Validation failure that carries the run's
        /// arguments and an exit code of 0.
        /// </summary>
        TimeSpan ValidateOutput(string outputPath, EncodingProfile profile, FFmpegPlan plan)
        {
            IAudiovisualInfo info;
            try { info = _probe.GetMediaInfo(outputPath); }
            catch (Exception ex)
            {
                throw new FFmpegSessionException(
                        $"ffmpeg's output could not be read back: {ex.Message}",
                        plan.Arguments, 0)
                { Kind = FFmpegSessionFailure.Validation };
            }
            ValidateOutput(info, profile, plan);
            return info.Duration;
        }

        /// <summary>
        /// Checks run in order: video (only when the profile wants it), then audio, then duration.
        /// Duration() makes the difference absolute. With 10 s planned, 10.3 s passes (0.3 ≤ 0.35),
        /// while 9.6 s and 10.4 s both fail.
        /// </summary>
        internal static void ValidateOutput(IAudiovisualInfo info, EncodingProfile profile, FFmpegPlan plan)
        {
            if (profile.HasVideo && !info.HasVideo)
                throw new FFmpegSessionException(
                        "ffmpeg's output has no video stream.",
                        plan.Arguments, 0)
                { Kind = FFmpegSessionFailure.Validation };

            // Audio is required whatever the profile says.
            if (!info.HasAudio)
                throw new FFmpegSessionException(
                        "ffmpeg's output has no audio stream.",
                        plan.Arguments, 0)
                { Kind = FFmpegSessionFailure.Validation };

            var planned = plan.ExpectedDuration;
            if ((info.Duration - planned).Duration() > DurationTolerance)
                throw new FFmpegSessionException(
                        $"ffmpeg's output runs {info.Duration.TotalSeconds:0.###} s " +
                        $"where {planned.TotalSeconds:0.###} s was scheduled.",
                        plan.Arguments, 0)
                { Kind = FFmpegSessionFailure.Validation };
        }

        public async Task Concatenate(
            IReadOnlyList<RenderedScene> scenes, EncodingProfile profile, string outputPath, IExecutionStatus status,
            TimeSpan? expectedDuration = null)
        {
            status.ThrowIfCancellationRequested();

            if (scenes.Count == 0)
                throw new ArgumentException("At least one rendered scene must be specified for the join.", nameof(scenes));

            // Nothing to join: the single scene is the whole timeline.
            if (scenes.Count == 1)
            {
                // A single scene is copied over any existing output without running ffmpeg, and
                // expectedDuration is ignored.
                File.Copy(scenes[0].Path, outputPath, overwrite: true);
                return;
            }

            // The temp folder is disposed when the method exits, after the awaited join has
            // finished reading the lists.
            using var temp = new TempFolder(FileManager);
            var sound = Path.Combine(temp.Path, "sound.txt");
            // The sound list is always written. The picture list exists only for video profiles,
            // otherwise JoinArguments receives a null picture path.
            File.WriteAllText(sound, TimelineCompiler.JoinList(scenes, picture: false));

            string? picture = null;
            if (profile.HasVideo)
            {
                picture = Path.Combine(temp.Path, "picture.txt");
                File.WriteAllText(picture, TimelineCompiler.JoinList(scenes, picture: true));
            }

            var session = CreateSession();
            // Unlike Render, the join's output is neither probed nor retried with another encoder.
            await session.Run(
                    TimelineCompiler.JoinArguments(picture, sound, outputPath),
                    expectedDuration, outputPath, status);
        }

        public async Task ExtractLastFrame(
            string videoPath, string outputPath, IExecutionStatus status, ExportStage stage)
        {
            status.ThrowIfCancellationRequested();

            // Checked up front, so a missing input raises FileNotFoundException rather than an
            // ffmpeg failure.
            if (!File.Exists(videoPath))
                throw new FileNotFoundException("Video to extract the final frame from was not found.", videoPath);

            var outFolder = Path.GetDirectoryName(outputPath);
            if (outFolder is { Length: > 0 })
                FileManager.EnsureFolder(outFolder);

            var session = CreateSession();
            // A null expected duration is passed, so the session gets no target duration for this
            // run.
            await session.Run(
                    TimelineCompiler.LastFrameArguments(videoPath, outputPath, stage),
                    expectedDuration: null, outputPath: outputPath, status: status);
        }

        internal static void ValidateSources(Timeline timeline)
        {
            // Distinct checks a file used by several elements only once. The first missing path,
            // with visuals before audio, is the one reported.
            foreach (var path in EnumerateSourcePaths(timeline).Distinct())
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException($"A media file the export needs was not found: {path}", path);
            }
        }

        static IEnumerable<string> EnumerateSourcePaths(Timeline timeline)
        {
            foreach (var visual in timeline.VisualElements)
            {
                var path = SourcePath(visual.Source);
                if (path is not null) yield return path;
            }
            foreach (var audio in timeline.AudioElements)
            {
                var path = SourcePath(audio.Source);
                if (path is not null) yield return path;
            }
        }

        /// <summary>
        /// An image sequence is checked through its frame numbered zero, e.g. "img%04d.png" becomes
        /// "img0000.png". Only the %04d form is substituted. A source type not listed throws
        /// NotSupportedException, which surfaces from ValidateSources before any rendering.
        /// </summary>
        static string? SourcePath(MediaSource source) => source switch
        {
            MediaSource.VideoFile v => v.Path,
            MediaSource.ImageFile v => v.Path,
            MediaSource.VideoFrame v => v.Path,

            MediaSource.ImageSequence v => v.PathPattern.Replace("%04d", "0000"),

            // A live source arrives on a read end, not at a path on disk.
            MediaSource.PipeVideo => null,

            _ => throw new NotSupportedException($"Unsupported media source: {source.GetType().Name}."),
        };
    }
}
