using System.Globalization;
using System.Text.RegularExpressions;
using static OblaRo.Media.FFmpegAudiovisualEncoder;

namespace OblaRo.Media;

/// <summary>
/// Reads the lines ffmpeg writes to stderr: the input's duration and streams, the progress of a
/// conversion, its closing summary, and the errors that end it.
/// </summary>
internal static class RegexEngine
{
	internal enum Find
	{
		Duration,
		StartTime,
		ConvertProgressTime,
		ConvertProgressFrame,
		ConvertProgressFps,
		ConvertProgressSize,
		ConvertProgressBitrate,
		ConvertComplete,
		MetaVideo,
		MetaAudio,
		VideoFormatColorSize,
		VideoFps,
		BitRate,
		SarDar,
		AudioFormatHzChannel,
		ErrorEncoder,
		ErrorWhileOpeningDecoder,
		ErrorConversion,
	}

	internal static readonly IReadOnlyDictionary<Find, Regex> Index = new Dictionary<Find, Regex>
	{
		// "  Duration: 00:01:02.50, start: 0.000000, bitrate: 1234 kb/s"; "N/A" when unknown.
		[Find.Duration] = new(@"Duration: ([^,]*),"),
		[Find.StartTime] = new(@"Duration: .*, start: (-?[0-9.]+)"),
		// "frame=   50 fps=0.0 q=-1.0 Lsize=      31kB time=00:00:02.00 bitrate= 127.1kbits/s speed=7.52x"
		[Find.ConvertProgressTime] = new(@"time=\s*(-?\d+:\d+:\d+(?:\.\d+)?)"),
		[Find.ConvertProgressFrame] = new(@"frame=\s*(\d+)"),
		[Find.ConvertProgressFps] = new(@"fps=\s*([0-9.]+)"),
		[Find.ConvertProgressSize] = new(@"size=\s*(\d+)\s*kB"),
		[Find.ConvertProgressBitrate] = new(@"bitrate=\s*([0-9.]+)kbits/s"),
		// The summary written once the output is complete:
		// "video:11kB audio:17kB subtitle:0kB other streams:0kB global headers:0kB muxing overhead: 10.1%"
		[Find.ConvertComplete] = new(@"video:\s*(\d+)kB\s+audio:\s*(\d+)kB.*muxing overhead"),
		// "  Stream #0:0[0x1](und): Video: h264 (High) (avc1 / 0x31637661), yuv420p(progressive), 320x240 [SAR 1:1 DAR 4:3], 45 kb/s, 25 fps, 25 tbr"
		[Find.MetaVideo] = new(@"(Stream\s*#\d+:\d+.*?: Video: .*)"),
		// "  Stream #0:1[0x2](und): Audio: aac (LC) (mp4a / 0x6134706D), 48000 Hz, mono, fltp, 69 kb/s"
		[Find.MetaAudio] = new(@"(Stream\s*#\d+:\d+.*?: Audio: .*)"),
		// Codec, pixel format (with any parenthesised details) and size.
		[Find.VideoFormatColorSize] = new(@"Video: ([^,]*), ([^,(]*(?:\([^)]*\))?[^,]*), (\d+x\d+)"),
		[Find.VideoFps] = new(@"([0-9.]+) tbr"),
		[Find.BitRate] = new(@"(\d+) kb/s"),
		[Find.SarDar] = new(@"\[SAR \d+:\d+ DAR \d+:\d+\]"),
		// Codec, sample rate and channel layout.
		[Find.AudioFormatHzChannel] = new(@"Audio: ([^,]*), (\d+ Hz), ([^,]*)"),
		// "Error initializing output stream 0:0 -- Error while opening encoder for output stream #0:0 - ..."
		[Find.ErrorEncoder] = new(@"(Error while opening encoder.*|Unknown encoder.*)"),
		[Find.ErrorWhileOpeningDecoder] = new(@"(Error while opening decoder.*)"),
		[Find.ErrorConversion] = new(@"^(Conversion failed!)$"),
	};

	/// <summary>Keeps the first video stream that ffmpeg reports, which is the input's.</summary>
	internal static void TestVideo(string line, EngineParameters engineParameters)
	{
		var video = engineParameters.Metadata.Video;
		if (video.Stream is null && Index[Find.MetaVideo].IsMatch(line))
			video.Stream = FFmpegStderrProbe.TryParseVideoStream(line);
	}

	/// <summary>Keeps the first audio stream that ffmpeg reports, which is the input's.</summary>
	internal static void TestAudio(string line, EngineParameters engineParameters)
	{
		var audio = engineParameters.Metadata.Audio;
		if (audio.Stream is null && Index[Find.MetaAudio].IsMatch(line))
			audio.Stream = FFmpegStderrProbe.TryParseAudioStream(line);
	}

	/// <summary>
	/// Whether the line is the input's duration line with a negative start, e.g. "start: -0.023220";
	/// <paramref name="offset"/> is that start.
	/// </summary>
	internal static bool IsNegativeVideoTimestamp(string line, out TimeSpan offset)
	{
		offset = TimeSpan.Zero;
		var match = Index[Find.StartTime].Match(line);
		if (!match.Success || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds >= 0)
			return false;

		offset = TimeSpan.FromSeconds(seconds);
		return true;
	}

	/// <summary>Whether the line is a progress line; its total duration is left zero.</summary>
	internal static bool IsProgressData(string line, out ConvertProgressEventArgs progress)
	{
		progress = null;
		var time = Index[Find.ConvertProgressTime].Match(line);
		if (!time.Success || !TimeSpan.TryParse(time.Groups[1].Value, CultureInfo.InvariantCulture, out var processed))
			return false;

		progress = new ConvertProgressEventArgs(processed, TimeSpan.Zero,
			(long)(Number(line, Find.ConvertProgressFrame) ?? 0),
			Number(line, Find.ConvertProgressFps) ?? 0,
			(int)(Number(line, Find.ConvertProgressSize) ?? 0),
			Number(line, Find.ConvertProgressBitrate));
		return true;
	}

	/// <summary>Whether the line is the summary ffmpeg writes once the output is complete.</summary>
	internal static bool IsConvertCompleteData(string line, out ConversionCompleteEventArgs complete)
	{
		complete = null;
		var match = Index[Find.ConvertComplete].Match(line);
		if (!match.Success)
			return false;

		var sizeKb = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) + int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
		complete = new ConversionCompleteEventArgs(TimeSpan.Zero, TimeSpan.Zero, 0, 0, sizeKb, null);
		return true;
	}

	/// <summary>
	/// Whether the line reports an error that ends the conversion; <paramref name="errorType"/> says
	/// which, and <paramref name="error"/> is ffmpeg's text of it.
	/// </summary>
	internal static bool IsErrorData(string line, out string error, out Find errorType)
	{
		foreach (var find in (ReadOnlySpan<Find>)[Find.ErrorEncoder, Find.ErrorWhileOpeningDecoder, Find.ErrorConversion])
		{
			var match = Index[find].Match(line);
			if (match.Success)
			{
				error = match.Groups[1].Value.Trim();
				errorType = find;
				return true;
			}
		}

		error = null;
		errorType = default;
		return false;
	}

	private static double? Number(string line, Find find)
	{
		var match = Index[find].Match(line);
		return match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
	}
}
