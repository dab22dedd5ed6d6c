namespace OblaRo.Media;

/// <summary>
/// What ffmpeg reported of its input while it ran a task.
/// </summary>
internal sealed class FFmpegAudiovisualMetadata
{
	public TimeSpan Duration { get; set; }

	public VideoMetadata Video { get; } = new();

	public AudioMetadata Audio { get; } = new();

	internal sealed class VideoMetadata
	{
		/// <summary>The input's first video stream; null until ffmpeg reports it.</summary>
		public VideoStreamInfo Stream { get; set; }

		/// <summary>The input's start, when it is negative.</summary>
		public TimeSpan TimestampOffset { get; set; }
	}

	internal sealed class AudioMetadata
	{
		/// <summary>The input's first audio stream; null until ffmpeg reports it.</summary>
		public AudioStreamInfo Stream { get; set; }
	}
}
