// Stand-in for LibHeifSharp (not served here): the colorspace to decode to.
namespace LibHeifSharp;

public enum HeifColorspace
{
    Rgb,
}
