namespace OblaRo.Media.Timelines;

/// <summary>
/// The ffmpeg video encoder a render uses, and whether it runs on hardware.
/// </summary>
public sealed record EncoderSelection(string Encoder, bool IsHardware)
{
	/// <summary>The codec's software encoder, which needs no device.</summary>
	public static EncoderSelection Software(VideoCodec codec) => new(TimelineCompiler.VideoEncoderName(codec), false);

	/// <summary>The encoder's part of an ffmpeg command, e.g. "-c:v libx264".</summary>
	public string ToArguments() => "-c:v " + Encoder;
}
