/*
 * Value type that pairs a decode device and decoder output format with an encode device. It offers
 * preset combinations, a comma-separated text form, and equality over all three fields. ToString
 * writes "Decoder,DecoderOutputFormat,Encoder", and TryParse expects that same three-part layout.
 */
using System;

namespace OblaRo.Media;

public readonly struct
FFmpegDevices : IEquatable<FFmpegDevices>
{
	// Properties

	public static FFmpegDevices DefaultNvidia { get; } = new FFmpegDevices(
		FFmpegDecodeDevice.Software, FFmpegDecodeOutputFormat.Cuda, FFmpegEncodeDevice.Nvenc);

	public static FFmpegDevices DefaultIntel { get; } = new FFmpegDevices(
		FFmpegDecodeDevice.Software, FFmpegDecodeOutputFormat.Default, FFmpegEncodeDevice.IntelQsv);

	public static FFmpegDevices MediaFoundation { get; } = new FFmpegDevices(
		FFmpegDecodeDevice.Dxva2, FFmpegDecodeOutputFormat.Default, FFmpegEncodeDevice.MediaFoundation);

	public static FFmpegDevices SoftwareOnly { get; } = new FFmpegDevices(
		FFmpegDecodeDevice.Software, FFmpegDecodeOutputFormat.Default, FFmpegEncodeDevice.Software);

	public FFmpegDecodeDevice Decoder { get; }

	public FFmpegDecodeOutputFormat DecoderOutputFormat { get; }

	public FFmpegEncodeDevice Encoder { get; }


	// Constructors

	public FFmpegDevices(
		FFmpegDecodeDevice decoder, FFmpegDecodeOutputFormat decoderOutputFormat, FFmpegEncodeDevice encoder)
	{
		Decoder = decoder;
		DecoderOutputFormat = decoderOutputFormat;
		Encoder = encoder;
	}


	// Methods

	public override string ToString() => $"{Decoder},{DecoderOutputFormat},{Encoder}";

	/// <summary>
	/// Null and any object that is not an FFmpegDevices compare unequal.
	/// </summary>
	public override bool Equals(object obj) => obj is FFmpegDevices a ? Equals(a) : false;

	public bool Equals(FFmpegDevices f) =>
		Decoder == f.Decoder && DecoderOutputFormat == f.DecoderOutputFormat && Encoder == f.Encoder;

	/// <summary>
	/// The hash comes from the text form, so values that are equal under Equals give equal hashes.
	/// </summary>
	public override int GetHashCode() => ToString().GetHashCode();


	// Static methods

	public static bool TryParse(string s, out FFmpegDevices devices)
	{
		// Every failing path returns with devices still set to SoftwareOnly, so callers get a
		// usable preset even when the result is false.
		devices = SoftwareOnly;

		var items = s?.Split(',');
		// Null input fails, as does any split with other than three parts: "Software,Default"
		// gives two parts.
		if(items is not { Length: 3 })
			return false;

		// Each part must parse as its enum; this Enum.TryParse overload is case-sensitive.
		if(!Enum.TryParse(items[0], out FFmpegDecodeDevice decoder))
			return false;

		if(!Enum.TryParse(items[1], out FFmpegDecodeOutputFormat decoderOutputFormat))
			return false;

		if(!Enum.TryParse(items[2], out FFmpegEncodeDevice encoder))
			return false;

		devices = new FFmpegDevices(decoder, decoderOutputFormat, encoder);
		return true;
	}


	// Operators

	public static bool operator ==(FFmpegDevices a, FFmpegDevices b) => a.Equals(b);

	public static bool operator !=(FFmpegDevices a, FFmpegDevices b) => !a.Equals(b);
}
