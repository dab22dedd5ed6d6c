/*
 * Runs the ffmpeg executable as a child process to remux, re-encode, concatenate, transcode audio,
 * draw waveform images and stream audio peaks. Each public operation builds an ffmpeg argument
 * string, some through static builders, and wraps it with GenerateStartInfo. Most operations then
 * hand it to FFmpegInvokeInternal together with an EngineParameters record, while peak extraction
 * reads raw PCM from stdout itself. FFmpegInvokeInternal parses stderr line by line, updates the
 * caller's progress, writes a per-run log file and turns failures into exceptions. Every operation
 * does its work synchronously and returns an already completed task.
 */
namespace OblaRo.Media;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;
using OblaRo.Threading;
using IO;
using OblaRo.Services;

/// <summary>
/// Its only fields are set in the constructor, so all per-run state lives in locals and in each
/// run's own EngineParameters.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IFFmpegAudiovisualEncoder))]
public sealed class FFmpegAudiovisualEncoder : ServiceBase, IFFmpegAudiovisualEncoder
{
	/// <summary>
	/// Per-run settings and results: callers fill the inputs, and the stderr handler writes parsed
	/// values such as the duration and the timestamp offset into Metadata while ffmpeg runs.
	/// </summary>
	internal class EngineParameters
	{
		/// <summary>
		/// Copies each property reference into a new instance, so the clone shares the same
		/// Metadata object and lists with the original, and changes to Metadata's members show up
		/// in both.
		/// </summary>
		public EngineParameters Clone() { return new EngineParameters { InputPaths = InputPaths, OutputFile = OutputFile, Metadata = Metadata, Task = Task, SuppressLogging = SuppressLogging, Layers = Layers, ConversionOptions = ConversionOptions, Devices = Devices }; }

		internal IReadOnlyArray<string> InputPaths { get; set; } = ReadOnlyArray<string>.Empty;
		internal FFmpegAudiovisualMetadata Metadata { get; set; } = new FFmpegAudiovisualMetadata();
		/// <summary>
		/// When null, FFmpegInvokeInternal skips the output existence and size check.
		/// </summary>
		internal IFile OutputFile { get; set; }
		/// <summary>
		/// Selects parsing branches in the stderr handler and is also part of the per-run log file
		/// name.
		/// </summary>
		internal FFmpegTask Task { get; set; }
		/// <summary>
		/// Silences only the Log.Info lines; the per-run encoding log file is still written.
		/// </summary>
		internal bool SuppressLogging { get; set; }
		internal IReadOnlyList<AudiovisualLayer> Layers { get; set; } = ReadOnlyArray<AudiovisualLayer>.Empty;
		internal AudiovisualEncodingParameters ConversionOptions { get; set; }
		internal FFmpegDevices Devices { get; set; } = FFmpegDevices.SoftwareOnly;
	}

	/// <summary>
	/// Beyond naming the log file, only some values change behavior: EncodeVideo, EncodeImages and
	/// ReencodeFailSafe enable duration-based progress, and GetVideoOffsetNegative enables offset
	/// detection and the tolerated -1 exit.
	/// </summary>
	internal enum FFmpegTask
	{
		Concatenate,
		EncodeAudio,
		EncodeImages,
		EncodeVideo,
		GetAudioPeaks,
		GetVideoOffsetNegative,
		OffsetNegativeVideoTimestamps,
		ReencodeFailSafe
	}

	/// <summary>
	/// Resolved once in the constructor; GenerateStartInfo checks on every call that the file
	/// exists, so a missing executable fails when an operation runs, not at construction.
	/// </summary>
	private readonly string _ffmpegExePath;

	public FFmpegAudiovisualEncoder(IFileManager fileManager, IMediaContext mediaContext, Lazy<IOblaRoContext> oblaRoContext)
	: base(oblaRoContext)
	{
		FileManager = fileManager;
		MediaContext = mediaContext;

		_ffmpegExePath = OblaRoContext.Paths.GetExecutablePath("ffmpeg", "ffmpeg");
	}

	/// <summary>
	/// Remuxes an MP4 without re-encoding: all streams are copied, timestamps are regenerated and
	/// shifted so the first is zero, and the index is moved to the front of the file.
	/// </summary>
	public Task OffsetNegativeVideoTimestamps(string path, string outputPath, IExecutionStatus status)
	{
		if (!MediaContext.FileManager.IsMpeg4Path(path))
		{
			throw new InvalidOperationException("Path must be an MP4 file to offset negative timestamps.");
		}

		// OutputFile lets FFmpegInvokeInternal confirm a non-empty result.
		var param = new EngineParameters
		{
			InputPaths = path.AsReadOnlyArrayOf(),
			OutputFile = MediaProvider.GetAudiovisualFile(outputPath),
			Task = FFmpegTask.OffsetNegativeVideoTimestamps,
			SuppressLogging = true
		};

		// https://stackoverflow.com/a/45461830
		var ffmpegArgs = $"-y -i \"{path}\" -c copy -map 0 -movflags +faststart -fflags +genpts" +
			$" -avoid_negative_ts make_zero \"{outputPath}\"";

		var startInfo = GenerateStartInfo(ffmpegArgs);
		FFmpegInvokeInternal(startInfo, param, status);

		return Task.CompletedTask;
	}

	/// <summary>
	/// Fallback conversion using the arguments from BuildFailSafeReencodeArgs; the ReencodeFailSafe
	/// task lets the stderr handler report progress against the parsed input duration.
	/// </summary>
	public Task Reencode(string path, string outputFilePath, FailSafeReencodeParameters param, IExecutionStatus status)
	{
		var storyParams = new EngineParameters
		{
			InputPaths = path.AsReadOnlyArrayOf(),
			OutputFile = MediaProvider.GetAudiovisualFile(outputFilePath),
			Task = FFmpegTask.ReencodeFailSafe
		};

		var ffmpegArgs = BuildFailSafeReencodeArgs(path, outputFilePath, param);

		var startInfo = GenerateStartInfo(ffmpegArgs);
		FFmpegInvokeInternal(startInfo, storyParams, status);

		return Task.CompletedTask;
	}

	/// <summary>
	/// Pure string building with no process or file access. Audio-only inputs keep only the first
	/// audio stream as 224 kb/s AAC at 48 kHz, with video, subtitle and data dropped.
	/// </summary>
	internal static string BuildFailSafeReencodeArgs(string path, string outputFilePath,
		FailSafeReencodeParameters param)
	{
		if (param.IsAudioOnly)
		{
			return $"-i \"{path}\" -vn -sn -dn -map 0:a:0 -c:a aac -b:a 224k -ar 48000" +
				$" -movflags +faststart \"{outputFilePath}\"";
		}

		// With a cap, the height becomes the smaller of the source height and the cap, rounded
		// down to even, and -2 picks an even width that keeps the aspect ratio. For example, 1080
		// lines with a cap of 720 gives 720, and 481 lines with no cap gives 480.
		var scaleFilter = param.VideoMaxLines is { } cap
			? $"scale=-2:'trunc(min(ih,{cap})/2)*2'"
			: "scale=trunc(iw/2)*2:trunc(ih/2)*2"; // Guarantee even dims for H.264.

		// The trailing ? makes the audio map optional, so a video without audio still encodes;
		// only the first video stream is kept, as 8-bit 4:2:0 High profile with stereo AAC.
		return $"-fflags +genpts -i \"{path}\" -map 0:v:0 -map 0:a:0? -sn -dn" +
			$" -vf \"{scaleFilter}\"" +
			" -c:v libx264 -preset fast -crf 20 -pix_fmt yuv420p -profile:v high -level 4.1" +
			" -c:a aac -b:a 224k -ar 48000 -ac 2" +
			" -movflags +faststart -avoid_negative_ts make_zero" +
			" \"" + outputFilePath + "\"";
	}

	/// <summary>
	/// Generates a waveform image of an audio file using FFMpeg.
	/// </summary>
	/// <param name="path">The path of the file to analyze.</param>
	/// <param name="range">An optional time span within the file to use. Defaults to entire length of the file.</param>
	/// <param name="foreground">The foreground color of the waveform.</param>
	/// <param name="background">The background color of the waveform.</param>
	/// <param name="resolution">The resolution of the waveform image in pixels.</param>
	/// <param name="outPath">The output path of the generated waveform image.</param>
	/// <param name="status">An optional status collector to monitor progress.</param>
	public Task GenerateAudioWaveformImage(string path, TimeRange? range, Color foreground, Color background, SizeI resolution, string outPath, IExecutionStatus status)
	{
		// The output is an image, but wrapping its path as a file object gives
		// FFmpegInvokeInternal the path and existence check it needs.
		var param = new EngineParameters
		{
			InputPaths = path.AsReadOnlyArrayOf(),
			Task = FFmpegTask.GetAudioPeaks,
			OutputFile = new TextFile(outPath, FileManager),
			SuppressLogging = true
		};

		// The probe supplies the audio stream's channel count and rate and, when no range is
		// given, the end time.
		var info = MediaContext.AudiovisualProbe.GetMediaInfo(path);

		var audioStream = info.AudioStream;
		if (audioStream is null) throw new ArgumentException("Path does not contain an audio stream.");

		var begin = range?.Begin ?? TimeSpan.Zero;
		var end = range?.End ?? info.Duration;

		var inputParams = string.Empty;
		var filterInputLabel = "[0]";

		// When the audio starts later than the container, silence of that length is placed before
		// it, so the picture spans the same time as the requested range.
		var silenceLead = GetAudioSilenceLead(info, begin);

		if (silenceLead > TimeSpan.Zero)
		{
			// Add the audio silence.
			inputParams = string.Concat(" -vn -sn -dn -f lavfi -t ", silenceLead.TotalSeconds.ToStringInvariant("0.###"),
				" -i anullsrc=channel_layout=mono:sample_rate=",
				audioStream.SamplesPerSecond);

			// Down-mix to mono.
			var level = (1.0f / audioStream.Channels).ToStringInvariant("0.###");
			var mix = "mono|c0=";
			for (var i = 0; i < audioStream.Channels; i++)
			{
				mix += $"{level}*c{i}";
				if (i < audioStream.Channels - 1) mix += "+";
			}

			// Silence first, then the mixed file audio, joined by concat into label c, which feeds
			// showwavespic; without a lead the file is input 0 and is used directly.
			filterInputLabel = "[1]pan=" + mix +
				"[a1]; [0][a1]concat=n=2:v=0:a=1[c]; [c]";
		}

		// -ss and -to sit before the file's -i, so they trim only that input and not the silence
		// source; times are written with three decimals in invariant culture, and -frames:v 1
		// writes a single image.
		var ffmpegArgs = $"-y {inputParams} -ss {begin.TotalSeconds.ToStringInvariant("0.000")} -to {end.TotalSeconds.ToStringInvariant("0.000")} -i \"{path}\"" +
			$" -filter_complex \"{filterInputLabel}showwavespic=s={resolution.Width}x{resolution.Height}:split_channels=0:filter=peak:scale=sqrt[out]\"" +
			$" -map \"[out]\" -frames:v 1 \"{outPath}\"";

		var startInfo = GenerateStartInfo(ffmpegArgs);
		FFmpegInvokeInternal(startInfo, param, status);
		return Task.CompletedTask;
	}

	/// <summary>
	/// Returns how much of the audio's late start still lies after begin. For example, a container
	/// start of 0, an audio start of 1.5 s and a begin of 0.5 s give 1.0 s, while a begin of 2 s
	/// gives zero. No audio stream, or audio starting at or before the container, also gives zero.
	/// </summary>
	internal static TimeSpan GetAudioSilenceLead(IAudiovisualInfo info, TimeSpan begin)
	{
		var audioStream = info.AudioStream;
		if (audioStream is null) return TimeSpan.Zero;

		var audioLead = audioStream.StartTime > info.StartTime
			? audioStream.StartTime - info.StartTime : TimeSpan.Zero;

		return audioLead > begin ? audioLead - begin : TimeSpan.Zero;
	}

	/// <summary>
	/// Streams the range as 16-bit little-endian mono PCM from ffmpeg's stdout through a
	/// PcmPeakBucketizer and passes each non-empty batch of peaks to onPeaks on the calling thread
	/// as data arrives. It bypasses FFmpegInvokeInternal, so it handles cancellation, priority and
	/// exit codes itself and writes no encoding log.
	/// </summary>
	public Task ExtractAudioPeaks(string path, TimeRange range, float peakDurationSeconds,
		Action<IReadOnlyList<PeakInfo>> onPeaks, IExecutionStatus status)
	{
		var ct = status.CancellationToken;

		var info = MediaContext.AudiovisualProbe.GetMediaInfo(path);
		var audioStream = info.AudioStream;
		if (audioStream is null) throw new ArgumentException("Path does not contain an audio stream.");

		// Resample to a bounded rate for long recordings; emit only bucket peaks.
		var samplesPerSecond = Math.Min(audioStream.SamplesPerSecond,
			Math.Max(4000, (int)Math.Ceiling(64 / peakDurationSeconds)));

		var begin = range.Begin;
		var silenceLead = GetAudioSilenceLead(info, begin);
		var bucketizer = new PcmPeakBucketizer(samplesPerSecond, range, peakDurationSeconds, silenceLead);

		// Ask FFmpeg to resample so its pipe rate matches the bucketizer assumption.
		var resample = samplesPerSecond < audioStream.SamplesPerSecond ? $" -ar {samplesPerSecond}" : string.Empty;

		// -discard:v all stops video decoding, and -ac 1 down-mixes to the single channel the
		// s16le stream carries.
		var ffmpegArgs = "-hide_banner -v error -discard:v all" +
			$" -ss {begin.TotalSeconds.ToStringInvariant("0.000")} -to {range.End.TotalSeconds.ToStringInvariant("0.000")} -i \"{path}\" -map a:0 -ac 1{resample}" +
			" -f s16le pipe:1";

		using var ffmpeg = new Process { StartInfo = GenerateStartInfo(ffmpegArgs) };

		if (!ffmpeg.Start()) throw new FFmpegException("Failed to start ffmpeg.");

		// A failure here, such as the process having already exited, is ignored.
		try { ffmpeg.PriorityClass = ProcessPriorityClass.BelowNormal; }
		catch (Exception) { /* Best effort. */ }

		// Cancellation kills ffmpeg from the token's callback; the registration is disposed in
		// finally, before the using disposes the process.
		var ctReg = ct.Register(() => KillFFmpegProcess(ffmpeg));
		try
		{
			// Stderr is drained concurrently so ffmpeg cannot block on a full error pipe while
			// stdout is read; its text is used only in the failure message.
			var stderrTask = ffmpeg.StandardError.ReadToEndAsync();

			var stdout = ffmpeg.StandardOutput.BaseStream;
			// Each read passes the buffer and byte count n straight to the bucketizer; no sample
			// alignment is done here.
			var buf = new byte[256 * 1024];
			int n;
			try
			{
				while ((n = stdout.Read(buf, 0, buf.Length)) > 0)
				{
					ct.ThrowIfCancellationRequested();

					var peaks = bucketizer.Write(buf, n);
					if (peaks.Length > 0) onPeaks(peaks);
				}
			}
			catch (IOException) when (ct.IsCancellationRequested)
			{
				// Cancelling kills the process and breaks this pipe; don't report it as a decode error.
				throw new OperationCanceledException(ct);
			}

			ffmpeg.WaitForExit();
			// A kill can also end the stream with a normal zero-byte read, so cancellation is
			// checked again after exit.
			ct.ThrowIfCancellationRequested();

			// Exit code 1 is tolerated; the buckets that were produced are still valid.
			if (ffmpeg.ExitCode is not 0 and not 1)
				throw new FFmpegException($"ffmpeg audio peak extraction failed ({ffmpeg.ExitCode}): {stderrTask.Result}");

			// Remaining peaks are flushed only after a tolerated exit, so a failed or cancelled
			// run never delivers this last batch.
			var remaining = bucketizer.Complete();
			if (remaining.Length > 0) onPeaks(remaining);

			return Task.CompletedTask;
		}
		finally
		{
			ctReg.Dispose();
		}
	}

	/// <summary>
	/// Transcodes the first audio stream, optionally trimmed to range, into the codec, bitrate,
	/// sample rate and channel count of profile.
	/// </summary>
	public Task EncodeAudio(string path, TimeRange? range, string outputFilePath,
		Media.Timelines.EncodingProfile profile, IExecutionStatus status)
	{
		var param = new EngineParameters
		{
			InputPaths = path.AsReadOnlyArrayOf(),
			Task = FFmpegTask.EncodeAudio,
			OutputFile = MediaProvider.GetAudiovisualFile(outputFilePath)
		};

		var ffmpegArgs = BuildEncodeAudioArgs(path, range, outputFilePath, profile);

		FFmpegInvokeInternal(GenerateStartInfo(ffmpegArgs), param, status);
		return Task.CompletedTask;
	}

	internal static string BuildEncodeAudioArgs(string path, TimeRange? range, string outputFilePath,
		Media.Timelines.EncodingProfile profile)
	{
		var args = new StringBuilder("-hide_banner");

		// The begin is applied as an input seek only when it is above zero.
		if (range is { } leadRange && leadRange.Begin > TimeSpan.Zero)
			args.Append(" -ss ").Append(leadRange.Begin.TotalSeconds.ToStringInvariant());

		args.Append(" -i \"").Append(path).Append("\" -map 0:a:0 -vn -sn -dn");

		// A range always adds -t with its duration, and apad pads with silence so the output
		// reaches that full length even if the source ends early; for example, a range of 10 to 25
		// s gives -ss 10 -t 15.
		if (range is { } trimRange)
		{
			args.Append(" -t ").Append(trimRange.Duration.TotalSeconds.ToStringInvariant());
			args.Append(" -af aresample=async=1:first_pts=0,apad");
		}
		else
		{
			// Without a range the whole stream is kept, with timestamps followed from zero by the
			// shared filter constant.
			args.Append(" -af " + TimestampFaithfulAudioFilter);
		}

		args.Append(" -c:a ").Append(Media.Timelines.TimelineCompiler.AudioEncoderName(profile.AudioCodec));
		// FLAC gets no -b:a; every other codec gets the profile's bitrate.
		if (profile.AudioCodec != AudioCodec.Flac)
			args.Append(" -b:a ").Append(profile.AudioBitsPerSecond.ToStringInvariant());

		args.Append(" -ar ").Append(profile.AudioSamplesPerSecond.ToStringInvariant())
			.Append(" -ac ").Append(profile.AudioChannels.ToStringInvariant());
		args.Append(" \"").Append(outputFilePath).Append('"');

		return args.ToString();
	}

	/// <summary>
	/// Shared filter for untrimmed audio: async resampling fills or drops samples to follow the
	/// input timestamps, starting at zero.
	/// </summary>
	internal const string TimestampFaithfulAudioFilter = "aresample=async=1:first_pts=0";

	/// <summary>
	/// Joins files with ffmpeg's concat demuxer through a list file kept in a TempFolder, which is
	/// disposed only after ffmpeg has finished with it.
	/// </summary>
	public Task Concatenate(IReadOnlyList<string> inputFilePaths, string outputFilePath, IExecutionStatus status)
	{
		status.ThrowIfCancellationRequested();

		// Validate inputs
		if (inputFilePaths.Count == 0) throw new ArgumentException("At least one input file must be specified for concatenation.", nameof(inputFilePaths));

		// If there is only one input file, simply copy it to the output path.
		if (inputFilePaths.Count == 1)
		{
			// File.Copy without overwrite fails if outputFilePath already exists, unlike the
			// ffmpeg path, which runs with -y.
			File.Copy(inputFilePaths[0], outputFilePath);
			return Task.CompletedTask;
		}

		// Create a temporary directory to hold the file list.
		using (var tempFolder = new TempFolder(FileManager))
		{
			// Prepare the file list content for FFmpeg
			var fileListContent = string.Join(Str.Nl,
				inputFilePaths.Select(p => "file '" + p.Replace("'", "'\\''") + "'"));

			var tempFileListPath = Path.Combine(tempFolder.Path, "files.txt");
			File.WriteAllText(tempFileListPath, fileListContent);

			// Define FFmpeg arguments
			var param = new EngineParameters
			{
				InputPaths = tempFileListPath.AsReadOnlyArrayOf(),
				OutputFile = MediaProvider.GetAudiovisualFile(outputFilePath),
				Task = FFmpegTask.Concatenate
			};

			var ffmpegArgs = Media.Timelines.TimelineCompiler.ConcatArguments(tempFileListPath, outputFilePath);

			// Create process start info
			var startInfo = GenerateStartInfo(ffmpegArgs);
			FFmpegInvokeInternal(startInfo, param, status);
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// The whole argument string comes from CommandBuilder.Serialize of the EngineParameters, which
	/// carry the conversion options; the EncodeImages task enables progress against the parsed
	/// duration.
	/// </summary>
	public Task EncodeFramesToVideo(string inputPath, string outputFilePath, AudiovisualEncodingParameters param, IExecutionStatus status)
	{
		var engineParameters = new EngineParameters
		{
			InputPaths = inputPath.AsReadOnlyArrayOf(),
			OutputFile = MediaProvider.GetAudiovisualFile(outputFilePath),
			Task = FFmpegTask.EncodeImages,
			ConversionOptions = param
		};

		FFmpegInvokeInternal(GenerateStartInfo(CommandBuilder.Serialize(engineParameters, MediaContext)), engineParameters, status);
		return Task.CompletedTask;
	}

	#region Private Methods

	/// <summary>
	/// Makes up to three kill attempts. A successful kill (after a 200 ms pause) or an
	/// already-exited process ends the loop, while any other exception waits one second and
	/// retries. Null is ignored.
	/// </summary>
	private static void KillFFmpegProcess(Process? ffmpegProcess)
	{
		if (ffmpegProcess is null) return;

		// Mitigate Process already exited exceptions
		for (var i = 0; i < 3; i++)
		{
			try
			{
				ffmpegProcess?.Kill();
				System.Threading.Thread.Sleep(200);
			}
			catch (InvalidOperationException ex) when (ex.HResult == -2146233079) { } // Process is already exited.
			catch
			{
				System.Threading.Thread.Sleep(1000);
				continue;
			}

			break;
		}
	}

	/// <summary>
	/// Runs one ffmpeg process to completion on the calling thread, with cn parsing stderr as lines
	/// arrive, and decides the outcome after exit. Failure is raised as an exception: cancellation,
	/// an exception recorded by cn, or an exit code other than 0 or 1. A missing or empty output
	/// file is only logged, not thrown.
	/// </summary>
	private void FFmpegInvokeInternal(ProcessStartInfo processStartInfo, EngineParameters engineParameters, IExecutionStatus status)
	{
		var didCancel = false;
		var didError = false;
		var receivedMessagesLog = new List<string>();
		Exception? caughtException = null;
		StreamWriter? logWriter = null;

		var createOutput = engineParameters.OutputFile is not null;

		// Both stay zero until an encode task parses a Duration line; clipDuration is the progress
		// denominator.
		var totalMediaDuration = new TimeSpan();
		var clipDuration = totalMediaDuration;

		Process? ffmpeg = null;

		var successfulResult = false;
		var sw = Stopwatch.StartNew();

		if (!engineParameters.SuppressLogging) Log.Info($"Begin ffmpeg process. Arguments: '{processStartInfo.Arguments}' ({this})");

		using (ffmpeg = Process.Start(processStartInfo))
		{
			// The task name plus a GUID gives each run its own log file next to the main log, so
			// concurrent runs never share a writer.
			var logFilePath = $"EncodingLog-{engineParameters.Task}-{Guid.NewGuid():N}.txt";
			var encodingLogPath = Path.Combine(Path.GetDirectoryName(OblaRoContext.Paths.Log)!, logFilePath);

			try
			{
				caughtException = null;

				if (ffmpeg is null) throw new InvalidOperationException("FFmpeg process is not running.");

				// Create a StreamWriter for the log file
				using (logWriter = new StreamWriter(encodingLogPath))
				{
					// Write the FFmpeg command line arguments to the log file
					logWriter.WriteLine($"{processStartInfo.FileName} {processStartInfo.Arguments}");

					// The handler is attached before BeginErrorReadLine so no line is missed, and
					// all of its writes to logWriter happen inside this using, before the writer
					// is disposed.
					ffmpeg.ErrorDataReceived += cn;

					ffmpeg.BeginErrorReadLine();

					// Parameterless WaitForExit also waits for the asynchronous stderr reads to
					// finish, so every line has passed through cn before the exit code is
					// examined.
					ffmpeg.WaitForExit();

					ffmpeg.ErrorDataReceived -= cn;

					if (ffmpeg.ExitCode == -1073740940) // 0xC0000374 - Heap corruption.
					{
						caughtException = new FFmpegEncoderException("FFmpeg failed due to heap corruption.");
					}

					// Write the process ExitCode to the log file
					logWriter.WriteLine(@$"Process exited with code {ffmpeg.ExitCode}");

					// A cancelled status takes precedence and is raised as
					// OperationCanceledException; otherwise the recorded exception is thrown, or
					// else the exit code plus the last two stderr lines.
					if (!(ffmpeg.ExitCode == -1 // The process is killed once the negative offset is found.
						&& engineParameters.Task == FFmpegTask.GetVideoOffsetNegative)
					&& (ffmpeg.ExitCode is not 0 and not 1 || caughtException is not null))
					{
						if (status.CancellationToken.IsCancellationRequested)
						{
							didCancel = true;
							status.ThrowIfCancellationRequested();
						}

						didError = true;

						if (caughtException is not null) throw caughtException;

						throw new Exception(ffmpeg.ExitCode + ": " +
							receivedMessagesLog[^2] + receivedMessagesLog[^1], caughtException);
					}
				}

				// Reached only without an exception; a missing or zero-length output counts as no
				// result.
				successfulResult = createOutput &&
					engineParameters.OutputFile!.Exists;

				if (successfulResult && new FileInfo(engineParameters.OutputFile!.Path).Length == 0)
					successfulResult = false;
			}
			finally
			{
				// Clean up resources
				sw.Stop();
				var elapsedSec = sw.ElapsedMilliseconds / 1000f;

				// Kills a process that is still running, for instance when an exception escapes
				// before exit.
				if (ffmpeg?.HasExited == false)
					KillFFmpegProcess(ffmpeg);

				if (!engineParameters.SuppressLogging)
				{
					var terminatedReason = didError ? "error" : didCancel ? "cancelled" : "completed";
					Log.Info($"End ffmpeg process after {elapsedSec:N0} sec. ({terminatedReason}). ({this})");
				}
			}

			// When OutputFile is null this block is skipped, so the per-run log file is always
			// kept.
			if (createOutput)
			{
				if (successfulResult)
				{
					if (!engineParameters.SuppressLogging)
						Log.Info($"Created output file: {engineParameters.OutputFile!.Path} ({this})");

					if ((!didError || didCancel)
					&& File.Exists(encodingLogPath)) // Keep encode log if output file has error.
					{
						try { File.Delete(encodingLogPath); }
						catch { /* Not critical. */ }
					}
				}
				else if (!engineParameters.SuppressLogging)
				{
					Log.Info($"Did not create output file: {engineParameters.OutputFile!.Path} ({this})");
				}
			}
		}

		// Runs for each stderr line on a thread-pool thread. Any exception raised in the try,
		// including those thrown for parsed errors, is caught below, stored as caughtException and
		// ends the process, so the caller sees it after WaitForExit.
		void cn(object sender, DataReceivedEventArgs received)
		{
			// Cancellation is noticed at the next stderr line and ends the process; the caller
			// raises the cancel after exit.
			if (status.CancellationToken.IsCancellationRequested)
			{
				KillFFmpegProcess(ffmpeg);
			}

			// Null Data marks the end of the stream.
			if (received.Data is null) return;

			try
			{
				receivedMessagesLog.Add(received.Data);

				logWriter!.WriteLine(received.Data);

				RegexEngine.TestVideo(received.Data, engineParameters);
				RegexEngine.TestAudio(received.Data, engineParameters);

				var matchDuration = RegexEngine.Index[RegexEngine.Find.Duration].Match(received.Data);

				if (matchDuration.Success)
				{
					// Only these tasks take the input Duration as the progress total; for example,
					// a Duration of 00:02:00 with 30 s processed reports 0.25.
					if (engineParameters.Task == FFmpegTask.EncodeVideo
						|| engineParameters.Task == FFmpegTask.EncodeImages
						|| engineParameters.Task == FFmpegTask.ReencodeFailSafe)
					{
						TimeSpan.TryParse(matchDuration.Groups[1].Value, out totalMediaDuration);
						engineParameters.Metadata.Duration = totalMediaDuration;
						clipDuration = totalMediaDuration;
					}
				}

				if (engineParameters.Task == FFmpegTask.GetVideoOffsetNegative)
				{
					// The offset is stored and ffmpeg is killed at the first negative timestamp,
					// which produces the -1 exit tolerated by the caller.
					if (RegexEngine.IsNegativeVideoTimestamp(received.Data, out var timestampOffset))
					{
						engineParameters.Metadata.Video.TimestampOffset = timestampOffset;
						KillFFmpegProcess(ffmpeg);
					}
				}

				if (RegexEngine.IsProgressData(received.Data, out var ce))
				{
					var totalTime = clipDuration.TotalSeconds;
					var currentTime = ce.ProcessedDuration.TotalSeconds;

					// Capped so that a processed time past the parsed duration still reports at
					// most 1.
					var value = Math.Min(1, currentTime / totalTime);
					status.PercentComplete = (float)value;
				}
				else if (RegexEngine.IsConvertCompleteData(received.Data, out var _))
				{
					status.PercentComplete = 1;
				}
				else if (RegexEngine.IsErrorData(received.Data, out var error, out var errorType))
				{
					if (errorType == RegexEngine.Find.ErrorEncoder)
					{
						throw new FFmpegEncoderException(error);
					}
					else if (errorType == RegexEngine.Find.ErrorWhileOpeningDecoder)
					{
						throw new FFmpegDecoderException(error);
					}

					// Blank errors and the generic 'Conversion failed!' line are replaced by a
					// fixed message.
					if (string.IsNullOrWhiteSpace(error) || error == "Conversion failed!")
					{
						error = "The video encoder encountered an unknown error.";
					}

					throw new Exception(error);
				}
			}
			catch (OperationCanceledException)
			{
				try { KillFFmpegProcess(ffmpeg); }
				catch (InvalidOperationException) { } // Process is already exited.

				didCancel = true;
				throw;
			}
			catch (Exception ex)
			{
				// Record the ffmpeg's own error.
				if (caughtException is null)
					caughtException = ex;

				try { KillFFmpegProcess(ffmpeg); }
				catch (InvalidOperationException) { } // Process is already exited.
				return;
			}
			finally
			{
				// Detaches itself after a cancellation or error so that no further lines are
				// handled.
				if (didCancel || didError)
					ffmpeg!.ErrorDataReceived -= cn;
			}
		}
	}

	/// <summary>
	/// Every run gets -nostdin, -y and info-level logging ahead of its own arguments. Stdout and
	/// stderr are redirected, which needs UseShellExecute false, and ffmpeg runs windowless with
	/// the temp folder as working directory, so relative paths resolve there.
	/// </summary>
	private ProcessStartInfo GenerateStartInfo(string ffmpegArgs)
	{
		if (!File.Exists(_ffmpegExePath))
			throw new InvalidOperationException("Can't locate ffmpeg.");

		return new ProcessStartInfo
		{
			Arguments = "-nostdin -y -loglevel info " + ffmpegArgs,
			FileName = _ffmpegExePath,
			CreateNoWindow = true,
			RedirectStandardInput = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			WindowStyle = ProcessWindowStyle.Hidden,
			WorkingDirectory = Path.GetTempPath()
		};
	}

	#endregion

	public IMediaContext MediaContext { get; }
	/// <summary>
	/// Read from MediaContext on every access.
	/// </summary>
	public IMediaProvider MediaProvider => MediaContext.MediaProvider;
	public IFileManager FileManager { get; }
}

/// <summary>
/// Provides progress information of a conversion.
/// </summary>
public class ConvertProgressEventArgs : EventArgs
{
	/// <summary>
	/// Cancel starts false and stays writable by any caller, TotalDuration only within the
	/// assembly; the other values are fixed at construction.
	/// </summary>
	public ConvertProgressEventArgs(TimeSpan processed, TimeSpan totalDuration, long frame, double fps, int sizeKb, double? bitrate)
	{
		TotalDuration = totalDuration;
		ProcessedDuration = processed;
		Frame = frame;
		Fps = fps;
		SizeKb = sizeKb;
		Bitrate = bitrate;
		Cancel = false;
	}

	public bool Cancel { get; set; }

	/// <summary>
	/// Current frame number being encoded.
	/// </summary>
	public long Frame { get; private set; }

	/// <summary>
	/// Current frames per second conversion of ffmpeg.
	/// </summary>
	public double Fps { get; private set; }

	/// <summary>
	/// Total size in KiloBytes of current converted file.
	/// </summary>
	public int SizeKb { get; private set; }

	/// <summary>
	/// Duration of the media converted so far.
	/// </summary>
	public TimeSpan ProcessedDuration { get; private set; }

	/// <summary>
	/// Bit rate of the current encode.
	/// </summary>
	public double? Bitrate { get; private set; }

	/// <summary>
	/// Total duration specified in the constructor.
	/// </summary>
	public TimeSpan TotalDuration { get; internal set; }
}

/// <summary>
/// Provides the final information of a completed conversion.
/// </summary>
public class ConversionCompleteEventArgs : EventArgs
{
	/// <summary>
	/// Holds the same six values as the progress arguments, fixed at construction except
	/// TotalDuration, which the assembly can update.
	/// </summary>
	public ConversionCompleteEventArgs(TimeSpan processed, TimeSpan totalDuration, long frame, double fps, int sizeKb, double? bitrate)
	{
		TotalDuration = totalDuration;
		ProcessedDuration = processed;
		Frame = frame;
		Fps = fps;
		SizeKb = sizeKb;
		Bitrate = bitrate;
	}

	public bool Cancelled { get; private set; }

	/// <summary>
	/// Last frame number encoded.
	/// </summary>
	public long Frame { get; private set; }

	/// <summary>
	/// Last conversion rate of FFmpeg (frames per second).
	/// </summary>
	public double Fps { get; private set; }

	/// <summary>
	/// Final kb size of converted file.
	/// </summary>
	public int SizeKb { get; private set; }

	/// <summary>
	/// Final media duration of converted file.
	/// </summary>
	public TimeSpan ProcessedDuration { get; private set; }

	/// <summary>
	/// Final bit rate of the encoded file.
	/// </summary>
	public double? Bitrate { get; private set; }

	/// <summary>
	/// Total duration specified in the constructor.
	/// </summary>
	public TimeSpan TotalDuration { get; internal set; }
}
