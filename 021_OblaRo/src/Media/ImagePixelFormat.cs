/*
 * Image pixel layouts; Unknown is the zero default and Rgba8888 follows at one.
 */
namespace OblaRo.Media;

public enum ImagePixelFormat
{
    Unknown = 0,
    Rgba8888,
    Other = 268435455
}
