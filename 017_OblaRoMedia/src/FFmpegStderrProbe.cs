using System;
using System.Collections.Generic;
using OblaRo.Collections;

namespace OblaRo.Media;

// Parses the human-readable input dump FFmpeg prints to stderr
// when it is fed a single input with no output (e.g.
// `ffmpeg -nostdin -hide_banner -i file`): the `Duration: ...`
// header line plus one `Stream #0:N[(lang)]: Video: <codec> (<profile>), <pix_fmt>[, ...], WxH[ (SAR..)], [..]bitrate[, N fps..]`
// or `Stream #0:N[(lang)]: Audio: <codec> (<profile>), <hz> Hz, <layout>` line
// per stream. This is the no-ffprobe metadata path: a single FFmpeg invocation answers
// what ffprobe would, at the cost of the data being mixed into the diagnostic stderr
// stream instead of coming back as clean JSON.
internal static class FFmpegStderrProbe
{
	internal static AudiovisualInfo Parse(IEnumerable<string> stderrLines, string filePath)
	{
		string formatDescription = null;
		TimeSpan? duration = null;
		TimeSpan? startTime = null;
		VideoStreamInfo videoStream = null;
		AudioStreamInfo audioStream = null;

		foreach(var line in stderrLines)
		{
			// Only the first "Input #" line counts, so a later input cannot overwrite the format.
			if(formatDescription == null)
			{
				var match = _inputFormat.Match(line);
				if(match.Success)
				{
					// "matroska,webm" etc. are ffprobe's format_name equivalents here.
					formatDescription = match.Groups[1].Value;
					continue;
				}
			}

			// The Duration line is taken only once; both values stay null until it appears, so a
			// second one is ignored.
			if(duration == null && startTime == null)
			{
				var match = RegexEngine.Index[RegexEngine.Find.Duration].Match(line);
				if(match.Success)
				{
					// "N/A" (live or broken streams) fails TryParse and leaves IsDurationValid false.
					if(TimeSpan.TryParse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture, out var d) && d > TimeSpan.Zero)
						duration = d;

					// The start offset shares the Duration line, so it is read only from the line
					// that matched.
					var s = _startTime.Match(line);
					if(s.Success && double.TryParse(s.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture, out double seconds))
						startTime = TimeSpan.FromSeconds(seconds);

					continue;
				}
			}

			// Only the first video and first audio stream are kept; later streams of either kind
			// are skipped.
			if(videoStream == null)
				videoStream = TryParseVideoStream(line);

			if(audioStream == null)
				audioStream = TryParseAudioStream(line);
		}

		// No recognizable container format or no video/audio stream -> not a media file
		// as far as this probe is concerned.
		if(formatDescription == null || (videoStream == null && audioStream == null))
			return null;

		var info = new AudiovisualInfo
		{
			Path = filePath,
			FormatDescription = formatDescription
		};
		// Called before Streams and durations are set, so format-derived values are in place
		// before stream data.
		FFprobeInfo.ApplyFormat(info, formatDescription, hasVideo: videoStream != null);

		var streams = new List<IAudiovisualStreamInfo>();
		if(videoStream != null)
			streams.Add(videoStream);
		if(audioStream != null)
			streams.Add(audioStream);

		info.Streams = streams.ToReadOnly();
		info.VideoStream = videoStream;
		info.AudioStream = audioStream;

		if(duration.HasValue)
		{
			info.Duration = duration.Value;
			info.IsDurationValid = true;
		}

		if(startTime.HasValue)
			info.StartTime = startTime.Value;

		return info;
	}

	internal static VideoStreamInfo TryParseVideoStream(string line)
	{
		var match = RegexEngine.Index[RegexEngine.Find.MetaVideo].Match(line);
		if(!match.Success)
			return null;

		string description = match.Groups[1].Value;

		// Groups are read without checking success; a failed match leaves them empty, the split
		// yields one part and the stream is rejected.
		var groups = RegexEngine.Index[RegexEngine.Find.VideoFormatColorSize].Match(description).Groups;
		var dimensions = groups[3].Value.Split('x');
		if(dimensions.Length != 2
		|| !int.TryParse(dimensions[0], System.Globalization.CultureInfo.InvariantCulture, out int width)
		|| !int.TryParse(dimensions[1], System.Globalization.CultureInfo.InvariantCulture, out int height)
		|| width <= 0 || height <= 0)
		{
			return null;
		}

		string codecDesc = groups[1].Value.Trim();

		var stream = new VideoStreamInfo
		{
			Codec = FFmpegCodecNames.ToVideoCodec(codecDesc.Split(' ')[0]),
			CodecDescription = codecDesc,
			Width = width,
			Height = height
		};

		// Matched against the description group, so the index is found only if that group includes
		// the "Stream #0:N" text.
		var index = _streamIndex.Match(description);
		if(index.Success)
			stream.Index = int.Parse(index.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

		// Keeps the text before any "(", e.g. "yuv420p(tv, bt709)" becomes "YUV420P".
		string pixelFormat = groups[2].Value.Split('(')[0].Trim(' ', ',');
		if(pixelFormat.Length > 0)
			stream.PixelFormat = pixelFormat.ToUpper();

		// A number directly before "fps" wins; the VideoFps pattern is only a fallback.
		var explicitFps = _explicitFps.Match(description);
		string fps = explicitFps.Success ? explicitFps.Groups[1].Value
			: RegexEngine.Index[RegexEngine.Find.VideoFps].Match(description).Groups[1].Value;

		// Stored in thousandths, e.g. 29.97 becomes 29970/1000; zero, negative or unparsable rates
		// leave the field unset.
		if(double.TryParse(fps, System.Globalization.CultureInfo.InvariantCulture, out double value) && value > 0)
			stream.AverageFramePerSecond = new FractionI((int) System.Math.Round(value * 1000), 1000);

		var bitRate = RegexEngine.Index[RegexEngine.Find.BitRate].Match(description);
		// int.TryParse rejects decimals, so a rate like "1411.2 kb/s" leaves the bit rate unset.
		if(bitRate.Success && int.TryParse(bitRate.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture, out int kbps))
			stream.BitsPerSecond = kbps * 1000;	// kb/s is 1000 bits per second, not binary

		var sarDar = RegexEngine.Index[RegexEngine.Find.SarDar].Match(description);
		Spatial.Aspect sar = default, dar = default;
		if(sarDar.Success)
		{
			// Expects "[SAR a:b DAR c:d]", whose four space-separated tags put the ratios at
			// positions 1 and 3.
			var tags = sarDar.Value.Trim('[', ']').Split(' ');
			if(tags.Length == 4)
			{
				if(Spatial.Aspect.TryParse(tags[1], out sar))
					stream.SampleAspect = sar;
				if(Spatial.Aspect.TryParse(tags[3], out dar))
					stream.DisplayAspect = dar;
			}
		}

		return stream;
	}

	internal static AudioStreamInfo TryParseAudioStream(string line)
	{
		var match = RegexEngine.Index[RegexEngine.Find.MetaAudio].Match(line);
		if(!match.Success)
			return null;

		string description = match.Groups[1].Value;

		var groups = RegexEngine.Index[RegexEngine.Find.AudioFormatHzChannel].Match(description).Groups;
		string codecDesc = groups[1].Value.Trim();
		// An empty codec group means the format pattern did not match, so the line is not treated
		// as an audio stream.
		if(codecDesc.Length == 0)
			return null;

		var stream = new AudioStreamInfo
		{
			Codec = FFmpegCodecNames.ToAudioCodec(codecDesc.Split(' ')[0]),
			CodecDescription = codecDesc
		};

		var index = _streamIndex.Match(description);
		if(index.Success)
			stream.Index = int.Parse(index.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

		// Reads the number before " Hz", e.g. "44100 Hz" gives 44100; failure leaves the rate
		// unset.
		if(int.TryParse(groups[2].Value.Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture, out int sampleRate))
			stream.SamplesPerSecond = sampleRate;

		stream.Channels = ToChannelCount(groups[3].Value);

		var bitRate = RegexEngine.Index[RegexEngine.Find.BitRate].Match(description);
		if(bitRate.Success && int.TryParse(bitRate.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture, out int kbps))
			stream.BitsPerSecond = kbps * 1000;

		return stream;
	}

	// "mono" / "stereo" / "5.1(side)" / "7.1" / custom layout names -> nominal
	// channel count.
	internal static int ToChannelCount(string layout)
	{
		string s = layout?.Trim().ToLowerInvariant() ?? string.Empty;

		if(s.StartsWith("mono"))
			return 1;

		if(s.StartsWith("stereo"))
			return 2;

		var match = System.Text.RegularExpressions.Regex.Match(s, @"^(\d+)(?:\.(\d+))?");
		if(!match.Success)
			return 0;

		int count = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
		if(match.Groups[2].Success)
			count += int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);

		return count;
	}

	/// <summary>
	/// The lazy group stops at the first ", from '", so "mov,mp4,m4a" stays whole.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex _inputFormat = new(@"^Input #\d+, (.+?), from '");
	private static readonly System.Text.RegularExpressions.Regex _startTime = new(@"start:\s*(-?[0-9.]+)");
	private static readonly System.Text.RegularExpressions.Regex _streamIndex = new(@"Stream\s*#\d+:(\d+)");
	private static readonly System.Text.RegularExpressions.Regex _explicitFps = new(@"([0-9]+(?:\.[0-9]+)?)\s*fps");
}
