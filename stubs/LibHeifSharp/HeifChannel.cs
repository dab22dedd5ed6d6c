// Stand-in for LibHeifSharp (not served here): the plane to read from a decoded image.
namespace LibHeifSharp;

public enum HeifChannel
{
    Interleaved,
}
