/*
 * Exception for a decoder that cannot be loaded; the parameterless form supplies a default
 * message.
 */
namespace OblaRo.Media;

public class FFmpegDecoderException : FFmpegException
{
	public FFmpegDecoderException() : this("The specified decoder could not be loaded.")
	{ }

	public FFmpegDecoderException(string message) : base(message)
	{ }
}
