namespace OblaRo.Media;

public static class FFmpegEncodeDeviceExtensions
{
	// Methods

	public static bool CanEncode(this FFmpegDevices device, VideoCodec codec) => CanEncode(device.Encoder, codec);

	/// <summary>
	/// Every device and codec pair is allowed except MediaFoundation with Wmv1 or Wmv2.
	/// </summary>
	public static bool CanEncode(this FFmpegEncodeDevice device, VideoCodec codec)
	{
		// mp4 does not support wmv1 or wmv2
		if(device == FFmpegEncodeDevice.MediaFoundation && codec is VideoCodec.Wmv1 or VideoCodec.Wmv2)
			return false;

		return true;
	}
}
