using System;
using System.Buffers.Binary;
using System.IO;

using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// <see langword="abstract"/> implementation of a toolkit for <see cref="ImageContent"/> assets.
/// </summary>
public abstract class ImageToolkit
{
    /// <summary>
    /// Loads an image from the specified file path.
    /// </summary>
    /// <param name="path">
    /// The <see cref="string"/> representation of the file path to load.
    /// </param>
    /// <returns>
    /// An instance of <see cref="Raster"/> representing the loaded image.
    /// </returns>
    public static Raster LoadImage(string path)
    {
        // A MemoryStream is always seekable, so reading the dimensions puts the position back at 0
        // before the stream is handed to the raster.
        var fileStream = new MemoryStream(File.ReadAllBytes(path)) { Position = 0 };

        var raster = new Raster()
        {
            Resolution = GetImageDimensions(fileStream, RasterEncoding.Png),
            Encoding = RasterEncoding.Png,
            PixelFormat = RasterPixelFormat.BitmapEncoded,
            Stream = fileStream,
        };

        return raster;
    }

    /// <summary>
    /// Gets the dimensions of an image from the specified stream using the provided encoding.
    /// </summary>
    /// <param name="stream">
    /// The <see cref="Stream"/> containing the image data.
    /// </param>
    /// <param name="encoding">
    /// The <see cref="RasterEncoding"/> of the image data in the stream.
    /// </param>
    /// <returns>
    /// A <see cref="SizeI"/> instance representing the dimensions of the image.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// Thrown if <paramref name="stream"/> is <see langword="null"/>.
    /// </exception>
    /// <exception cref="NotSupportedException">
    /// Thrown if the encoding is not supported.
    /// </exception>
    public static SizeI GetImageDimensions(Stream stream, RasterEncoding encoding)
    {
        ArgumentNullException.ThrowIfNull(stream);

        if (encoding != RasterEncoding.Png)
        {
            // PNG is the only encoding handled. TryGetImageDimensions always passes PNG, so it
            // never reaches this throw.
            throw new NotSupportedException();
        }

        return GetPngImageDimensions(stream);
    }

    /// <summary>
    /// Attempts to get the dimensions of an image, indicating whether the operation was successful.
    /// </summary>
    /// <param name="stream">
    /// The <see cref="Stream"/> containing the image data.
    /// </param>
    /// <param name="dimensions">
    /// The dimensions of the image if successful; otherwise, the default <see cref="SizeI"/>.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the dimensions were successfully retrieved; otherwise, <see langword="false"/>.
    /// </returns>
    public static bool TryGetImageDimensions(Stream stream, out SizeI dimensions)
    {
        try
        {
            // Only InvalidDataException is turned into false. ArgumentNullException for a null
            // stream and OverflowException from oversized header values still reach the caller.
            dimensions = GetImageDimensions(stream, RasterEncoding.Png);

            return true;
        }
        catch (InvalidDataException)
        {
            dimensions = default;
            return false;
        }
    }

    /// <summary>
    /// Retrieves the dimensions of a PNG image from the specified stream without loading the entire image.
    /// </summary>
    /// <remarks>
    /// This approach is efficient for determining image dimensions, especially for large images, as it does not compute any other
    /// properties of the image or load the image into memory.
    /// </remarks>
    /// <param name="stream">
    /// The <see cref="Stream"/> containing the PNG image data.
    /// </param>
    /// <returns>
    /// A <see cref="SizeI"/> instance representing the width and height of the image.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// Thrown if <paramref name="stream"/> is null.
    /// </exception>
    /// <exception cref="InvalidDataException">
    /// Thrown when the stream does not contain valid PNG data or if the IHDR chunk is missing.
    /// </exception>
    private static SizeI GetPngImageDimensions(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // Save original position
        var originalPosition = stream.CanSeek ? stream.Position : 0;

        // 24 bytes hold the 8-byte signature, the 4-byte chunk length, the 4-byte chunk type, then
        // a 4-byte width at offset 16 and a 4-byte height at offset 20.
        Span<byte> bytes = stackalloc byte[24];

        try
        {
            // Read the first 24 bytes from the stream
            if (stream.Read(bytes) < 24)
            {
                // Only a single Read call is made, so a stream that returns fewer than 24 bytes on
                // that call is rejected, even if more data would follow.
                throw new InvalidDataException("Stream is too short to be a valid PNG.");
            }

            // Validate the PNG signature
            ReadOnlySpan<byte> PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

            if (!PngSignature.SequenceEqual(bytes.Slice(0, 8)))
            {
                throw new InvalidDataException("Stream is not a valid PNG.");
            }

            // Check for the IHDR chunk type ("IHDR" = 0x49, 0x48, 0x44, 0x52)
            if (!bytes.Slice(12, 4).SequenceEqual("IHDR"u8))
            {
                // IHDR must be the first chunk, so its type sits at bytes 12 to 15, right after
                // the signature and the length field.
                throw new InvalidDataException("Missing IHDR chunk.");
            }

            // Extract width and height (big-endian)
            var width  = checked((int)BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(16, 4)));
            // The checked casts throw OverflowException when a header value exceeds int.MaxValue.
            // That exception is not an InvalidDataException, so TryGetImageDimensions lets it
            // propagate instead of returning false.
            var height = checked((int)BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(20, 4)));

            return new SizeI(width, height);
        }
        finally
        {
            // Reset to original position if possible
            if (stream.CanSeek)
            {
                // This runs in finally, so a seekable stream returns to its starting position even
                // when validation throws. A non-seekable stream stays advanced by however many
                // bytes were read.
                stream.Position = originalPosition;
            }
        }
    }
}
