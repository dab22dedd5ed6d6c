/*
 * Maps FFmpeg codec name strings to the library's VideoCodec and AudioCodec values. Any name not
 * listed falls back to Unknown.
 */
namespace OblaRo.Media;

internal static class FFmpegCodecNames
{
	/// <summary>
	/// Matching is exact and case-sensitive. A null name matches no constant arm, so it reaches the
	/// discard and yields VideoCodec.Unknown.
	/// </summary>
	internal static VideoCodec
	ToVideoCodec(string codecName) =>
		codecName switch
		{
			"gif" => VideoCodec.Gif,
			"h264" => VideoCodec.H264,
			"mpeg1video" => VideoCodec.Mpeg1,
			"msmpeg4v3" => VideoCodec.MsMpeg4V3,
			"vc1" => VideoCodec.Vc1,
			"wmv2" => VideoCodec.Wmv2,
			"wmv3" => VideoCodec.Wmv3,
			_ => VideoCodec.Unknown
		};


	/// <summary>
	/// This uses the same exact lookup: "wmav2" gives Wmav2, while "WMAV2" gives
	/// AudioCodec.Unknown.
	/// </summary>
	internal static AudioCodec
	ToAudioCodec(string codecName) =>
		codecName switch
		{
			"aac" => AudioCodec.Aac,
			"mp2" => AudioCodec.Mp2,
			"mp3" => AudioCodec.Mp3,
			"pcm_s16le" => AudioCodec.PcmS16LE,
			"wma" => AudioCodec.Wma,
			"wmapro" => AudioCodec.WmaPro,
			"wmav2" => AudioCodec.Wmav2,
			_ => AudioCodec.Unknown
		};
}
