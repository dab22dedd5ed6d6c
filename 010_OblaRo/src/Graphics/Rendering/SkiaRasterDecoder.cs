using OblaRo.Media;
using SkiaSharp;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Decodes a <see cref="Raster"/> stream into an <see cref="SKImage"/>. Encoded formats
/// go through SkiaSharp's codec path; uncompressed
/// pixel layouts are copied directly via <see cref="SKImage.FromPixelCopy(SKImageInfo, byte[], int)"/>.
/// </summary>
public static class SkiaRasterDecoder
{
    /// <summary>
    /// Decodes <paramref name="raster"/> into an <see cref="SKImage"/>. The caller owns
    /// the returned image and must dispose it.
    /// </summary>
    public static SKImage Decode(Raster raster)
    {
        return raster.Encoding != RasterEncoding.Raw
            ? DecodeEncoded(raster)
            : DecodeRaw(raster);
    }

    private static SKImage DecodeEncoded(Raster raster)
    {
        // Rewinds first so an earlier read does not leave the codec starting mid-stream.
        raster.Stream.Position = 0;
        var result = SKImage.FromEncodedData(raster.Stream);
        // Rewinds again so the next reader of the same stream starts from the beginning.
        raster.Stream.Position = 0;

        return result;
    }

    private static SKImage? DecodeRaw(Raster raster)
    {
        var colorType = raster.PixelFormat switch
        {
            RasterPixelFormat.Bgra8888 => SKColorType.Bgra8888,
            RasterPixelFormat.Rgba8888 => SKColorType.Rgba8888,
            RasterPixelFormat.A8 => SKColorType.Alpha8,
            _ => SKColorType.Unknown
        };

        if (colorType == SKColorType.Unknown)
        {
            // Any other pixel format yields null.
            return null;
        }

        var imageInfo = new SKImageInfo(raster.Resolution.Width, raster.Resolution.Height,
            colorType, SKAlphaType.Premul);

        var bytesPerRow = raster.Stride ?? imageInfo.RowBytes;
        // The last row needs only its tight width, not a full stride; for example, stride 4096,
        // height 3 and row width 4000 gives 4096*2+4000 = 12192 bytes. Checked arithmetic throws
        // on overflow rather than wrapping around.
        var bytesNeeded = checked(bytesPerRow * (imageInfo.Height - 1) + imageInfo.RowBytes);

        // Fast path: use the underlying buffer directly if the stream is a MemoryStream
        if (raster.Stream is MemoryStream ms && ms.TryGetBuffer(out var segment) &&
            segment.Count >= bytesNeeded)
        {
            return SKImage.FromPixelCopy(imageInfo, segment.AsSpan(0, bytesNeeded), bytesPerRow);
        }

        // General path: read the stream into a buffer
        var buffer = new byte[bytesNeeded];
        // The buffer is read from position 0, so the pixel data must begin at the start of the
        // stream.
        raster.Stream.Position = 0;
        // Throws if the stream ends before bytesNeeded bytes have been read.
        raster.Stream.ReadExactly(buffer);
        raster.Stream.Position = 0;

        return SKImage.FromPixelCopy(imageInfo, buffer, bytesPerRow);
    }
}
