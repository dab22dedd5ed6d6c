using OblaRo.Collections;
using OblaRo.Settings;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Services;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;
using System.Text.RegularExpressions;
using System.Threading;

namespace OblaRo.Media
{
    /// <summary>
    /// Determines and reports audiovisual characteristics of a media file, using
    /// ffprobe as the primary probe and falling back to an ffmpeg metadata parse
    /// when ffprobe cannot inspect the well-formed-but-odd files that show up in
    /// the wild.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IAudiovisualProbe))]
    public class FFprobe : ServiceBase, IAudiovisualProbe
    {
        // Regex matching a leading "[stream/codec info]" tag emitted by ffmpeg.
        private static readonly Regex _logTag = new("^\\[[^\\]]*\\]\\s*");

        private Settings.AudiovisualProbeSettings Settings { get; }

        // Per-path metadata cache so repeated probes of an unchanged file do not
        // re-run the external probe. Invalidated when the on-disk length or
        // last-write time changes.
        private readonly ConcurrentDictionary<string, CachedProbe> _cache = new();

        // The media context's factory hands the settings on; the services that take the probe
        // directly (export scheduling and rendering) resolve it without them.
        public FFprobe(Lazy<IOblaRoContext> oblaRoContext, AudiovisualProbeSettings settings = null) : base(oblaRoContext)
        {
            Settings = settings;
        }

        public IAudiovisualInfo GetMediaInfo(string filePath, CancellationToken token = default)
            => GetMediaInfo(filePath, forceRefresh: false, token);

        public IAudiovisualInfo GetMediaInfo(string filePath, bool forceRefresh, CancellationToken token = default)
        {
            if (!OblaRoContext.FileManager.IsFile(filePath))
                throw new FileNotFoundException($"Media file not found: {filePath}", filePath);
            if (!forceRefresh && TryGetCachedInfo(filePath, out var cached))
                return cached;

            IAudiovisualInfo probe;
            try
            {
                probe = ProbeWithFFprobe(filePath, token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A kill triggered by the token usually surfaces here as a failed read or parse,
                // not as OperationCanceledException. Re-checking the token stops a cancelled probe
                // from going on to run the ffmpeg fallback.
                token.ThrowIfCancellationRequested();
                Log.Info($"ffprobe failed ('{ex.Message}'); falling back to ffmpeg metadata parse.");
                probe = ProbeWithFFmpeg(filePath, token);
            }

            var fi = new FileInfo(filePath);
            // The cache is keyed by the exact path string, so two spellings of one file get
            // separate entries. Length and write time are read after probing, and a forced refresh
            // still overwrites the entry.
            _cache[filePath] = new CachedProbe(fi.Length, fi.LastWriteTimeUtc, probe);
            return probe;
        }

        private IAudiovisualInfo ProbeWithFFprobe(string filePath, CancellationToken token)
        {
            var path = OblaRoContext.Paths.GetExecutablePath("ffprobe", "ffmpeg");
            if (String.IsNullOrWhiteSpace(path))
                throw new Exception("ffprobe path not set");

            path = OblaRoContext.FileManager.PreparePath(path);
            var args = $"-v error -hide_banner -show_streams -show_format -print_format json {QuoteArgument(filePath)}";
            var startInfo = CreateStartInfo(path, args);
            using var ffprobe = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start ffprobe.");

            using var registration = token.Register(() =>
            {
                try
                {
                    // Kill throws InvalidOperationException when the process has already exited,
                    // and Win32Exception when it cannot be terminated. Both are ignored because
                    // the process is ending either way.
                    ffprobe.Kill();
                }
                catch (InvalidOperationException)
                {
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            });
            // If the token was already cancelled, Register runs the kill callback at once.
            // Throwing here keeps a process killed that way from being read as a probe result.
            token.ThrowIfCancellationRequested();

            // Stderr is read asynchronously while stdout is read synchronously, so both pipes are
            // drained together. If ffprobe filled the unread pipe, it would block and ReadToEnd
            // would never return.
            var errorTask = ffprobe.StandardError.ReadToEndAsync(CancellationToken.None);
            var result = ffprobe.StandardOutput.ReadToEnd();
            ffprobe.WaitForExit();
            token.ThrowIfCancellationRequested();

            try
            {
                var ffinfo = JsonSerializer.Deserialize<FFprobeInfo>(result);

                // Exit codes 0 and 1 are both accepted. The JSON is parsed before this check, so
                // any other code discards a parsed result.
                if (ffprobe.ExitCode != 0 && ffprobe.ExitCode != 1)
                {
                    // A process killed by cancellation exits with a nonzero code. Checking the
                    // token first reports that as cancellation rather than as an ffprobe failure.
                    token.ThrowIfCancellationRequested();
                    throw new Exception($"ffprobe failed with code {ffprobe.ExitCode}: {errorTask.Result}");
                }
                ffprobe.Close();
                if (ffinfo is null)
                    throw new Exception($"Failed deserialization.");

                // Some well-formed files (e.g. certain WebM containers) produce
                // no usable streams or format data at all. A consumer MUST treat
                // a "probe" as reliable, so fail here and let the ffmpeg fallback
                // handle the file rather than returning an empty info instance.
                if (ffinfo.Format is null && (ffinfo.Streams is null || ffinfo.Streams.Length == 0))
                    throw new Exception("ffprobe returned an empty payload.");

                // The path is rebuilt from its directory and file name only for the log line. The
                // info itself keeps the caller's filePath.
                var fullpath = Path.Combine(Path.GetDirectoryName(filePath)!, Path.GetFileName(filePath)!);

                var audioCodec = ffinfo.AudioStream?.CodecName ?? "no audio";
                var videoCodec = ffinfo.VideoStream?.CodecName ?? "no video";
                var formatDescription = ffinfo.Format?.FormatName ?? "unknown format";

                Log.Info($"[ {videoCodec} | {audioCodec} | {formatDescription} ] {fullpath}");

                return ffinfo.ToAudiovisualInfo(filePath);
            }
            catch (Exception ex)
            {
                Log.Info($"Failed to probe media: '{ex.Message}'; JSON='{result}'");
                throw;
            }
        }

        /// <summary>
        /// Fallback probe used when ffprobe cannot inspect a file. Runs ffmpeg
        /// and parses its metadata out of stderr.
        /// </summary>
        private IAudiovisualInfo ProbeWithFFmpeg(string filePath, CancellationToken token)
        {
            var path = OblaRoContext.Paths.GetExecutablePath("ffmpeg", "ffmpeg");
            if (String.IsNullOrWhiteSpace(path))
                throw new Exception("ffmpeg path not set");

            path = OblaRoContext.FileManager.PreparePath(path);

            var probe = RunForStderr(path, $"-hide_banner -i {QuoteArgument(filePath)}", token);

            var info = FFmpegStderrProbe.Parse(SplitLines(probe), filePath);
            if (info is null)
            {
                Log.Warning($"ffmpeg could not identify '{filePath}'.",
                    details: probe.Trim());
                throw CreateProbeFailureException(filePath, probe);
            }

            // The byte count always comes from the file on disk here, since the stderr parse does
            // not provide it.
            info.Bytes = new FileInfo(filePath).Length;

            // When the metadata carries no duration, decode the file to a null
            // output and take the time of the last progress line ffmpeg reports.
            if (!info.IsDurationValid && TryGetLastProgressTime(RunForStderr(path, $"-hide_banner -i {QuoteArgument(filePath)} -f null -", token), out var progressTime) && progressTime > TimeSpan.Zero)
            {
                info.Duration = progressTime;
                info.IsDurationValid = true;
            }

            var id = Path.Combine(Path.GetDirectoryName(filePath)!, Path.GetFileName(filePath)!);
            var audioCodec = info.AudioStream?.CodecDescription ?? "no audio";
            var videoCodec = info.VideoStream?.CodecDescription ?? "no video";
            var isoName = info.FormatDescription ?? "unknown format";

            Log.Info($"[ {videoCodec} | {audioCodec} | {isoName} ] {id} (ffmpeg fallback)");

            return info;
        }

        /// <summary>
        /// Builds the exception reported when ffmpeg cannot identify <paramref name="filePath"/>.
        /// The failure is attributed to the file's accessibility when it cannot be opened for
        /// reading, and to its content otherwise.
        /// </summary>
        internal static Exception CreateProbeFailureException(string filePath, string ffmpegStderr, Func<string, Exception?>? tryOpen = null)
        {
            // Empty stderr gives nothing to classify, so it is reported as an invalid operation
            // instead of blaming the file or its access.
            if (String.IsNullOrWhiteSpace(ffmpegStderr))
                return new InvalidOperationException($"ffmpeg produced no output while identifying '{filePath}'.");

            // When no opener is supplied, TryOpenForRead performs the real file check.
            var probeRead = tryOpen ?? TryOpenForRead;
            var openFailure = probeRead(filePath);
            // A file that cannot be opened is reported as inaccessible even if ffmpeg gave a
            // reason. The reason still travels with the inner exception.
            if (openFailure is not null)
            {
                var reason = GetFailureReason(ffmpegStderr) ?? "no usable stream found";
                return UnreadableMedia.CreateInaccessibleException(
                    filePath,
                    new Exception($"The file could not be opened ({openFailure.Message}); ffmpeg: {reason}", openFailure));
            }

            return CreateUnreadableMediaException(filePath, ffmpegStderr);
        }

        /// <summary>
        /// Returns null when the file can be opened and read, otherwise the failure.
        /// </summary>
        private static Exception? TryOpenForRead(string filePath)
        {
            try
            {
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Reading one byte checks read access as well as opening. An empty file simply
                // returns -1 without throwing.
                stream.ReadByte();

                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return ex;
            }
        }

        /// <summary>
        /// Builds the exception reported when ffmpeg produced stderr but could not identify any
        /// usable media in it. The failure is classified as an <see cref="InvalidMediaException"/>
        /// so callers can surface a clean message without a full exception trace; ffmpeg's own
        /// reason, when present, rides along as the inner cause.
        /// </summary>
        internal static InvalidMediaException CreateUnreadableMediaException(string filePath, string ffmpegStderr)
        {
            var reason = GetFailureReason(ffmpegStderr) ?? "no usable stream found";
            return UnreadableMedia.CreateException(filePath, new Exception($"ffmpeg could not identify the file: {reason}"));
        }

        private static string? GetFailureReason(string ffmpegStderr)
        {
            // Each line has its leading bracket tag stripped, and blank lines are dropped. The
            // last remaining line is taken as the reason.
            var lines = SplitLines(ffmpegStderr).Select(l => _logTag.Replace(l.Trim(), "")).Where(l => l.Length > 0);
            var reason = lines.LastOrDefault();

            // ffmpeg's own closing summary carries no reason to blame the file for.
            if (reason is null || reason.StartsWith("At least one output file", StringComparison.Ordinal))
                return null;

            // Errors are often prefixed with their context, e.g. the input path.
            var separator = reason.LastIndexOf(": ", StringComparison.Ordinal);
            // Only the text after the last ": " is kept, trimmed, with trailing periods removed.
            // For example, "[in] clip.mkv: Invalid data found when processing input." yields
            // "Invalid data found when processing input".
            var detail = (separator >= 0 ? reason[(separator + 2)..] : reason).Trim().TrimEnd('.');

            // A reason that trims down to nothing is reported as null, so callers fall back to
            // their default text.
            return detail.Length > 0 ? detail : null;
        }

        /// <summary>
        /// Runs an executable and returns the text it wrote to its standard error stream,
        /// terminating the process if the cancellation token fires. ffmpeg emits all of
        /// its logging there, so it is the output the fallback probe parses.
        /// </summary>
        private static string RunForStderr(string exePath, string args, CancellationToken token)
        {
            var startInfo = CreateStartInfo(exePath, args);
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Failed to start {Path.GetFileName(exePath)}.");

            using var registration = token.Register(() =>
            {
                try
                {
                    // Only InvalidOperationException is swallowed here, which covers a process
                    // that exited before the token fired.
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            });

            // stdout is unused here - drained so the process cannot block on a full pipe
            process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            token.ThrowIfCancellationRequested();

            return stderr;
        }

        /// <summary>
        /// Splitting on both CR and LF with empty entries removed turns CRLF endings and ffmpeg's
        /// CR-only progress updates into separate, non-blank lines.
        /// </summary>
        private static string[] SplitLines(string text)
            => text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Quotes a value as a single command-line argument, escaping embedded quotes
        /// and the backslashes that precede them.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Backslashes directly before a quote are doubled and the quote is escaped. For
            // example, a\"b becomes a\\\"b, and say "hi" becomes say \"hi\".
            var escaped = Regex.Replace(value, "(\\\\*)\"", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"");
            // Trailing backslashes are doubled so they cannot escape the closing quote. For
            // example, dir\ becomes "dir\\".
            escaped = Regex.Replace(escaped, "(\\\\+)$", m => m.Groups[1].Value + m.Groups[1].Value);
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Finds the time reported by the last progress line ffmpeg wrote, which tells
        /// how much of the file was actually decoded.
        /// </summary>
        private static bool TryGetLastProgressTime(string stderr, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            var found = false;

            foreach (var line in SplitLines(stderr))
            {
                var match = RegexEngine.Index[RegexEngine.Find.ConvertProgressTime].Match(line);
                // Every matching line overwrites the time, so the value returned comes from the
                // last progress line that parsed. Parsing uses the invariant culture.
                if (match.Success && TimeSpan.TryParse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture, out var t))
                {
                    time = t;
                    found = true;
                }
            }

            return found;
        }

        private bool TryGetCachedInfo(string path, out IAudiovisualInfo info)
        {
            // The null is only returned alongside false, so callers must check the result before
            // using info.
            info = null!;

            if (!_cache.TryGetValue(path, out var entry))
                return false;

            var fi = new FileInfo(path);
            // Either a changed length or a changed last-write time invalidates the entry. A file
            // rewritten with the same size and timestamp is still served from the cache.
            if (entry.Bytes != fi.Length || entry.LastWriteTimeUtc != fi.LastWriteTimeUtc)
                return false;

            info = entry.Info;

            return true;
        }

        private static ProcessStartInfo CreateStartInfo(string exePath, string args)
        {
            // A missing executable fails here, before Process.Start. In GetMediaInfo, that failure
            // from ffprobe leads to the ffmpeg fallback.
            if (!File.Exists(exePath))
                throw new InvalidOperationException($"Can't locate {Path.GetFileNameWithoutExtension(exePath)}.");

            return new ProcessStartInfo
            {
                Arguments = args,
                FileName = exePath,
                CreateNoWindow = true,
                RedirectStandardInput = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetTempPath(),
            };
        }

        private sealed record CachedProbe(long Bytes, DateTime LastWriteTimeUtc, IAudiovisualInfo Info);
    }

    public class FFprobeInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("streams")]
        public FFprobeStream[]? Streams { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("format")]
        public FFprobeFormat? Format { get; set; }

        public IAudiovisualInfo ToAudiovisualInfo(string path)
        {
            var info = new AudiovisualInfo() { Path = path };
            Copy(this, info);
            return info;
        }

        private static void Copy(FFprobeInfo source, AudiovisualInfo destination)
        {
            var streams = source.Streams?.Select(s => s.ToAudiovisualStreamInfo()).WhereNotNull().ToReadOnly()
                          ?? ReadOnlyArray<IAudiovisualStreamInfo>.Empty;
            destination.Streams = streams;
            // Only the first converted stream of each kind becomes the primary video or audio
            // stream. Streams that convert to null are dropped first.
            destination.VideoStream = streams.OfType<IVideoStreamInfo>().FirstOrDefault();
            destination.AudioStream = streams.OfType<IAudioStreamInfo>().FirstOrDefault();

            CopyFormat(source, destination);

            // ffprobe reports lengths as a float number of seconds.
            if (float.TryParse(source.Format?.Duration, System.Globalization.CultureInfo.InvariantCulture, out var duration) && duration > 0)
            {
                // ffprobe reports duration in seconds, and it is scaled to milliseconds. For
                // example, "12.5" becomes 12500 ms. A zero or negative duration leaves
                // IsDurationValid unset.
                destination.Duration = TimeSpan.FromMilliseconds(duration * 1000d);
                destination.IsDurationValid = true;
            }

            // The start time is applied whenever it parses, including zero and negative values.
            if (float.TryParse(source.Format?.StartTime, System.Globalization.CultureInfo.InvariantCulture, out var startTime))
                destination.StartTime = TimeSpan.FromMilliseconds(startTime * 1000d);

            // Byte length, when ffprobe reports it.
            if (long.TryParse(source.Format?.Size, System.Globalization.CultureInfo.InvariantCulture, out var bytes))
                destination.Bytes = bytes;
        }

        private static void CopyFormat(FFprobeInfo source, AudiovisualInfo destination)
        {
            destination.FormatDescription = source.Format?.FormatLongName;
            // hasVideo is taken from the raw ffprobe streams, not from the converted ones, so it
            // can be true even when the video stream was filtered out.
            ApplyFormat(destination, source.Format?.FormatName, source.VideoStream is not null);
        }

        /// <summary>
        /// Maps ffprobe's demuxer identifier (and whether a video stream was found)
        /// to the application's file format. Split out for testability.
        /// </summary>
        internal static void ApplyFormat(AudiovisualInfo destination, string? formatName, bool hasVideo)
        {
            if (formatName == "asf")
            {
                destination.Format = AudiovisualFileFormat.Asf;
            }
            else if (formatName == "gif")
            {
                destination.Format = AudiovisualFileFormat.Gif;
                // The GIF branch overrides the long name that CopyFormat copied from ffprobe.
                destination.FormatDescription = "Graphics Interchange Format (GIF)";
            }
            else if (formatName == "mov,mp4,m4a,3gp,3g2,mj2")
            {
                // ffprobe gives one demuxer name for the whole MP4/MOV family, so audio-only files
                // are told apart from video files by whether a video stream exists.
                if (!hasVideo)
                {
                    destination.Format = AudiovisualFileFormat.Mpeg4Audio;
                    destination.FormatDescription = "MP4 Audio";
                }
                else
                {
                    destination.Format = AudiovisualFileFormat.Mpeg4Video;
                    destination.FormatDescription = "MP4 / MOV";
                }
            }
            else if (formatName == "mp3")
            {
                destination.Format = AudiovisualFileFormat.Mp3;
            }
            else if (formatName == "mpeg")
            {
                destination.Format = AudiovisualFileFormat.Mpeg1Video;
            }
            else if (formatName == "wav")
            {
                destination.Format = AudiovisualFileFormat.Wav;
            }
            else
            {
                // A format name that matches none of the branches gives Unknown, while a missing
                // name gives None.
                destination.Format = formatName is not null ? AudiovisualFileFormat.Unknown : AudiovisualFileFormat.None;
            }
        }

        /// <summary>
        /// The first stream flagged as video is used, and any later video streams are ignored. The
        /// result is null when Streams is null.
        /// </summary>
        public FFprobeStream? VideoStream => Streams?.FirstOrDefault(s => s.IsVideo);

        public FFprobeStream? AudioStream => Streams?.FirstOrDefault(s => s.IsAudio);

        public bool HasAudio => AudioStream is not null;

        public bool HasVideo => VideoStream is not null;
    }

    public class FFprobeFormat
    {
        [System.Text.Json.Serialization.JsonPropertyName("filename")]
        public string? Filename { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("format_name")]
        public string? FormatName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("format_long_name")]
        public string? FormatLongName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("start_time")]
        public string? StartTime { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("duration")]
        public string? Duration { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("tags")]
        public FFprobeFormatTags? Tags { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("size")]
        public string? Size { get; set; }
    }

    public class FFprobeFormatTags
    {
        // Quicktime files produced on iPhone have this
        [System.Text.Json.Serialization.JsonPropertyName("com.apple.quicktime.model")]
        public string? QuicktimeModel { get; set; }

        // Quicktime files produced in PowerPoint have this
        [System.Text.Json.Serialization.JsonPropertyName("com.apple.quicktime.software")]
        public string? QuicktimeSoftware { get; set; }
    }

    public class FFprobeStreamTags
    {
        [System.Text.Json.Serialization.JsonPropertyName("rotate")]
        public string? Rotate { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("handler_name")]
        public string? HandlerName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("encoder")]
        public string? Encoder { get; set; }
    }

    public class FFprobeStreamSideData
    {
        [System.Text.Json.Serialization.JsonPropertyName("rotation")]
        public float Rotation { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("side_data_type")]
        public string? SideDataType { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("displaymatrix")]
        public string? DisplayMatrix { get; set; }
    }
}
