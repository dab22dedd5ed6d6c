// Stand-in for LibHeifSharp (not served here): the primary image of a HEIF file, its size read without decoding.
using ImageMagick;

namespace LibHeifSharp;

public sealed class HeifImageHandle : IDisposable
{
    private readonly byte[] _bytes;

    internal HeifImageHandle(byte[] bytes)
    {
        _bytes = bytes;
        var info = new MagickImageInfo(bytes);
        Width = (int)info.Width;
        Height = (int)info.Height;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>False: decoded pixels come with straight (unpremultiplied) alpha.</summary>
    public bool IsPremultipliedAlpha => false;

    /// <summary>Decodes to 8-bit RGBA, interleaved (the only colorspace and chroma this stand-in has).</summary>
    public HeifImage Decode(HeifColorspace colorspace, HeifChroma chroma, HeifDecodingOptions? options = null)
    {
        using var image = new MagickImage(_bytes);
        byte[] pixels = image.GetPixelsUnsafe().ToByteArray(PixelMapping.RGBA)
            ?? throw new InvalidOperationException("HEIF image has no pixels.");
        return new HeifImage((int)image.Width, (int)image.Height, pixels);
    }

    public void Dispose()
    {
    }
}
