/*
 * Video pixel layouts; Unknown is the zero default, Bgra through Yuv420p take one to three, and
 * Other is int.MaxValue.
 */
namespace OblaRo.Media;

public enum VideoPixelFormat
{
    Unknown = 0,
    Bgra,
    Rgb24,
    Yuv420p,
    Other = 2147483647,
}
