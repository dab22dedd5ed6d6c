/*
 * Lists image encodings, and Png is the only member, so it is also the zero default.
 */
namespace OblaRo.Media
{
    public enum ImageEncoding
    {
        Png
    }
}
