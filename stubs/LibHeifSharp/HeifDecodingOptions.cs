// Stand-in for LibHeifSharp (not served here): decoding options; Magick.NET-Q8 always decodes to 8 bits a channel.
namespace LibHeifSharp;

public sealed class HeifDecodingOptions
{
    public bool ConvertHdrToEightBit { get; set; }
}
