/*
 * Base exception for FFmpeg errors, carrying a message and an optional inner exception.
 */
using System;

namespace OblaRo.Media;

public class FFmpegException : Exception
{
	public FFmpegException(string message) : base(message)
	{ }

	public FFmpegException(string message, Exception innerException) : base(message, innerException)
	{ }
}
