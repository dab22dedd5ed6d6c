// Stand-in for LibHeifSharp (not served here): the pixel layout to decode to.
namespace LibHeifSharp;

public enum HeifChroma
{
    /// <summary>R, G, B, A bytes, one pixel after another.</summary>
    InterleavedRgba32,
}
