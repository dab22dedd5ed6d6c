using System.Diagnostics;
using OblaRo.IO;
using OblaRo.Services;

namespace OblaRo.Media.Timelines;

/// <summary>
/// Picks a codec's video encoder from those the installed ffmpeg lists (<c>ffmpeg -encoders</c>):
/// its hardware encoders in order of preference, then its software encoder. An encoder that failed a
/// render is demoted and not picked again while the program runs.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IEncoderCapabilities))]
public sealed class FFmpegEncoderCapabilities : ServiceBase, IEncoderCapabilities
{
	// Hardware encoders that take the same arguments as the software one; VAAPI and V4L2 ones need
	// their frames uploaded to the device first, so they are not tried.
	private static readonly Dictionary<VideoCodec, string[]> HardwareEncoders = new()
	{
		[VideoCodec.H264] = ["h264_nvenc", "h264_qsv", "h264_amf", "h264_mf", "h264_videotoolbox"],
		[VideoCodec.H265] = ["hevc_nvenc", "hevc_qsv", "hevc_amf", "hevc_mf", "hevc_videotoolbox"],
	};

	private readonly Lazy<Task<IReadOnlySet<string>>> _listed;
	private readonly HashSet<(VideoCodec, string)> _demoted = new();

	public FFmpegEncoderCapabilities(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
	{
		_listed = new(() => ListEncoders(OblaRoContext.Paths.GetExecutablePath("ffmpeg", "ffmpeg")));
	}

	public async Task<EncoderSelection> Select(VideoCodec codec, CancellationToken cancellationToken = default)
	{
		var listed = await _listed.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
		lock (_demoted)
		{
			foreach (var encoder in HardwareEncoders.GetValueOrDefault(codec, []))
			{
				if (listed.Contains(encoder) && !_demoted.Contains((codec, encoder)))
					return new EncoderSelection(encoder, true);
			}
		}

		return EncoderSelection.Software(codec);
	}

	public Task Demote(VideoCodec codec, EncoderSelection failed, CancellationToken cancellationToken = default)
	{
		lock (_demoted)
			_demoted.Add((codec, failed.Encoder));
		return Task.CompletedTask;
	}

	/// <summary>
	/// The video encoders ffmpeg lists; none when it cannot be run, so only software is picked.
	/// </summary>
	private static async Task<IReadOnlySet<string>> ListEncoders(string ffmpegExePath)
	{
		try
		{
			var startInfo = new ProcessStartInfo(ffmpegExePath, "-hide_banner -encoders")
			{
				CreateNoWindow = true,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			using var ffmpeg = Process.Start(startInfo)!;
			var errors = ffmpeg.StandardError.ReadToEndAsync();
			var listing = await ffmpeg.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
			await Task.WhenAll(errors, ffmpeg.WaitForExitAsync()).ConfigureAwait(false);
			return ParseVideoEncoders(listing);
		}
		catch (Exception ex)
		{
			Log.Warning($"The encoders of '{ffmpegExePath}' could not be listed: {ex.Message}");
			return new HashSet<string>();
		}
	}

	/// <summary>
	/// Reads the names of the video encoders from ffmpeg's listing, whose rows after the "------" line
	/// read " V....D libx264   libx264 H.264 ..." (capability flags, name, description).
	/// </summary>
	internal static IReadOnlySet<string> ParseVideoEncoders(string listing)
	{
		var encoders = new HashSet<string>(StringComparer.Ordinal);
		var rows = false;
		foreach (var line in listing.Split('\n'))
		{
			var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (!rows)
				rows = fields is ["------"];
			else if (fields.Length >= 2 && fields[0].StartsWith('V'))
				encoders.Add(fields[1]);
		}

		return encoders;
	}
}
