/*
 * Reads HEIC/HEIF images through LibHeifSharp from a file path or a seekable stream, reports the
 * primary image's size, sniffs the container's major brand, and turns the image into a PNG-encoded
 * Raster. The stream overloads rewind to position 0 and copy the whole input into memory before
 * opening a HeifContext. Both Rasterize overloads end in one private static method, which decodes
 * to 8-bit RGBA, shrinks the image with SkiaSharp to fit the limit, and re-encodes it.
 */
using System.Text;

using LibHeifSharp;

using OblaRo.IO;
using OblaRo.Spatial;

using SkiaSharp;

namespace OblaRo.Media;

/// <summary>
/// Provides an object that converts a HEIC/HEIF image into a manipulable <see cref="Raster"/>.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IHeicRasterizer))]
public class HeicRasterizer : IHeicRasterizer
{
    /// <inheritdoc/>
    public SizeI GetSize(string heicPath)
    {
        using var container = new HeifContext(heicPath);
        using var handle   = container.GetPrimaryImageHandle();

        return new(handle.Width, handle.Height);
    }

    /// <inheritdoc/>
    public SizeI GetSize(Stream input)
    {
        if(!input.CanSeek) throw new ArgumentException("HEIC stream must be seekable.", nameof(input));
        // Rewinding means the whole stream is read whatever the caller's position was.
        // Non-seekable streams are rejected first because setting Position would fail on them.
        input.Position = 0;

        using var buffered  = new MemoryStream();
        input.CopyTo(buffered);

        using var container = new HeifContext(buffered.ToArray());
        using var handle    = container.GetPrimaryImageHandle();

        return new(handle.Width, handle.Height);
    }

    /// <inheritdoc/>
    public bool CanHandle(string imagePath) => PathHelper.HasExtension(imagePath, ".heif", ".heic");

    /// <inheritdoc/>
    public bool CanHandle(Stream input)
    {
        /* The file starts with an `ftyp` box: 4 bytes of box size, then `ftyp`, then the 4-byte
         * major brand. HEIF brands are accepted; AVIF brands are rejected. */

        long position = input.Position;
        // Twelve bytes hold the box size (4), the box type (4) and the major brand (4).
        Span<byte> head = stackalloc byte[12];
        int read = input.Read(head);
        // The position is restored before any check, so callers get the stream back where it was
        // even when the method returns false.
        input.Position = position;

        // A single Read may return fewer bytes than asked for, and such a stream is reported as
        // not HEIF.
        if(read < 12) return false;

        if(head[4] != (byte)'f' || head[5] != (byte)'t' || head[6] != (byte)'y' || head[7] != (byte)'p')
            return false;

        string brand = Encoding.ASCII.GetString(head.Slice(8, 4));

        return brand switch
        {
            "heic" or "hevc"                => true,
            "heix" or "hevx"                => true,
            "heim" or "heis"                => true,
            "mif1" or "msf1"                => true, // generic HEIF still image/sequence
            "avis" or "avif"                => false, // AVIF
            _                               => false,
        };
    }

    /// <inheritdoc/>
    public Raster Rasterize(string heicPath, SizeI? maxResolution = default)
    {
        using var container = new HeifContext(heicPath);
        // A null limit becomes int.MaxValue on both axes, so both ratios are at least 1 and the
        // image keeps its decoded size.
        return Rasterize(container, maxResolution ?? new(int.MaxValue, int.MaxValue));
    }

    /// <inheritdoc/>
    public Raster Rasterize(Stream inStream, SizeI? maxResolution = default)
    {
        if(!inStream.CanSeek) throw new ArgumentException("HEIC stream must be seekable.", nameof(inStream));
        inStream.Position = 0;

        using var buffered  = new MemoryStream();
        inStream.CopyTo(buffered);

        using var container = new HeifContext(buffered.ToArray());
        return Rasterize(container, maxResolution ?? new(int.MaxValue, int.MaxValue));
    }

    static Raster Rasterize(HeifContext context, SizeI maxResolution)
    {
        using var handle = context.GetPrimaryImageHandle();
        

        // HDR images are reduced to 8 bits per channel so they fit the InterleavedRgba32 layout
        // requested below.
        var decodeOptions = new HeifDecodingOptions { ConvertHdrToEightBit = true };
        using var image   = handle.Decode(HeifColorspace.Rgb, HeifChroma.InterleavedRgba32, decodeOptions);

        var size    = new SizeI(image.Width, image.Height);
        var plane   = image.GetPlane(HeifChannel.Interleaved);

        float scalingX     = maxResolution.Width / (float)size.Width;
        float scalingY     = maxResolution.Height / (float)size.Height;
        // Clamping to 1 means images are only ever shrunk, never enlarged. For a 4000×3000 image
        // with a 1000×1000 limit, scalingX is 0.25 and scalingY is about 0.333, so scaling is 0.25
        // and the target becomes 1000×750.
        float scaling      = Math.Min(1, Math.Min(scalingX, scalingY));
        var resizedSize    = size * scaling;

        var alphaType      = handle.IsPremultipliedAlpha 
                                    ? SKAlphaType.Premul 
                                    : SKAlphaType.Unpremul;

        var info           = new SKImageInfo(size.Width, size.Height, SKColorType.Rgba8888, alphaType);
        var resizedInfo    = new SKImageInfo(resizedSize.Width, resizedSize.Height, SKColorType.Rgba8888);

        // The plane's stride is passed as row bytes because decoded rows may be padded beyond
        // Width×4.
        using var heifImage               = SKImage.FromPixels(info, plane.Scan0, plane.Stride) 
            ?? throw new Exception("Failed to read HEIC content.");

        using var rasterizationTarget     = SKSurface.Create(resizedInfo); 

        // Drawing the full-size image into the smaller destination rectangle does the downscaling,
        // using Mitchell cubic sampling.
        rasterizationTarget.Canvas.DrawImage(heifImage, new SKRect(0, 0, resizedSize.Width, resizedSize.Height), new SKSamplingOptions(SKCubicResampler.Mitchell));
        rasterizationTarget.Canvas.Flush();

        using var resizedImage            = rasterizationTarget.Snapshot();
        using var encoded                 = resizedImage.Encode(SKEncodedImageFormat.Png, 80);

        // The stream is not disposed here because the returned Raster holds it. It is rewound so
        // readers start at the PNG header.
        var stream                        = new MemoryStream();
        encoded.SaveTo(stream);
        stream.Position                   = 0;

        return new() { 
            Resolution  = resizedSize, 
            Encoding    = RasterEncoding.Png, 
            PixelFormat = RasterPixelFormat.Rgba8888, 
            Stream      = stream };
    }
}
