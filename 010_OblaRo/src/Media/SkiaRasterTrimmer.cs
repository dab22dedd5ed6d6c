using OblaRo.Spatial;
using SkiaSharp;

namespace OblaRo.Media;

/// <summary>
/// Locates a raster's non-empty region with SkiaSharp, the same decoder the
/// rest of this assembly renders with, so every trim shares one pipeline.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IRasterTrimmer))]
public sealed class SkiaRasterTrimmer: IRasterTrimmer
{
  /// <inheritdoc/>
  public TrimmedRaster? Trim(Raster raster)
  {
    using SKBitmap? snapshot = Decode(raster);

    // A zero-sized decode has no pixels to measure, so it is reported the same as a failed decode.
    if (snapshot is null || snapshot.Width == 0 || snapshot.Height == 0)
      return null;

    // A fully transparent raster has no visible region; null tells the caller nothing survives a
    // trim.
    if (AlphaBounds(snapshot) is not { } box)
      return null;

    // ExtractSubset yields a view onto our decode buffer, which is nothing a
    // caller may keep. Copying is one pass over the visible region, and that
    // region is the only surviving pixel data anyway.
    using SKBitmap cropped = new(box.Width, box.Height, snapshot.ColorType, snapshot.AlphaType);

    // The rectangle is exclusive on its right and bottom edges, so a box at (2,3) sized 4x5
    // becomes left 2, top 3, right 6, bottom 8.
    if (!snapshot.ExtractSubset(cropped, new SKRectI(box.X, box.Y, box.X + box.Width, box.Y + box.Height)))
      throw new InvalidOperationException("The raster's visible region could not be extracted.");

    using SKBitmap owned = cropped.Copy();
    using SKImage image = SKImage.FromBitmap(owned);
    using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);

    // The returned box is in the source raster's pixel coordinates, so a caller can place the PNG
    // back where it was cut from.
    return new TrimmedRaster(data.ToArray(), box);
  }

  /// <summary>
  /// Decodes bytes as-is. A raw raster's <see cref="Raster.Stream"/> carries
  /// no usable container, so SkiaSharp would reject it outright.
  /// </summary>
  private static SKBitmap? Decode(Raster raster)
  {
    if (raster.Encoding == RasterEncoding.Raw)
    {
      // Only BGRA raw input, the render target's capture format, is accepted; it is described
      // to SkiaSharp as premultiplied Bgra8888.
      if (raster.PixelFormat != RasterPixelFormat.Bgra8888)
        throw new NotSupportedException($"A raw {raster.PixelFormat} raster cannot be trimmed.");

      SKImageInfo info = new(raster.Resolution.Width, raster.Resolution.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
      SKBitmap bitmap = new(info);

      // With no stride given, rows are taken as tightly packed, e.g. width 100 gives 400 bytes per
      // row.
      int rowBytes = raster.Stride ?? info.RowBytes;
      byte[] data = new byte[rowBytes * info.Height];

      // A stream that was read before is rewound; a non-seekable one is read from wherever it
      // stands.
      if (raster.Stream.CanSeek)
        raster.Stream.Position = 0;

      // ReadExactly throws when the stream ends before stride times height bytes, so a short raw
      // raster never yields a partly filled bitmap.
      raster.Stream.ReadExactly(data, 0, data.Length);

      if (rowBytes == info.RowBytes)
      {
        System.Runtime.InteropServices.Marshal.Copy(data, 0, bitmap.GetPixels(), data.Length);
      }
      else
      {
        // Raw strides are commonly row-aligned beyond the format's own width,
        // so the destination bitmap is filled one source row at a time.
        nint destination = bitmap.GetPixels();

        for (int row = 0; row < info.Height; row++)
          System.Runtime.InteropServices.Marshal.Copy(data, row * rowBytes, destination + (row * info.RowBytes), info.RowBytes);
      }

      return bitmap;
    }

    // Encoded input is rewound too, so a second trim of the same raster decodes from the start.
    if (raster.Stream.CanSeek)
      raster.Stream.Position = 0;

    using MemoryStream buffer = new();

    raster.Stream.CopyTo(buffer);

    // The buffer is rewound after the copy; decoding from its end would find no data.
    buffer.Position = 0;

    // SKBitmap.Decode returns null for unrecognised data, which Trim treats as nothing to trim.
    return SKBitmap.Decode(buffer);
  }

  /// <summary>
  /// The bounds of non-transparent pixels, or <see langword="null"/> when the
  /// bitmap holds none. The scan runs over raw bytes rather than
  /// <see cref="SKBitmap.GetPixel"/>, which round-trips through
  /// <see cref="SKColor"/> on every call and is unusable at full resolution.
  /// </summary>
  internal static ExtentI? AlphaBounds(SKBitmap bitmap)
  {
    // Only 8-bit RGBA and BGRA are scanned byte-wise; their alpha byte is the
    // fourth in both channel orders.
    int alphaOffset = bitmap.ColorType switch
    {
      SKColorType.Rgba8888 or SKColorType.Bgra8888 => 3,
      SKColorType.Argb4444 => -1,
      _ => -1,
    };

    int width = bitmap.Width;
    int height = bitmap.Height;

    // Left and top start past the far edge and right and bottom before zero, so the first visible
    // pixel sets all four.
    int left = width, top = height, right = -1, bottom = -1;

    // A 4-byte pixel layout can be scanned directly; every other layout has
    // its alpha read per pixel below.
    if (alphaOffset >= 0 && bitmap.BytesPerPixel == 4)
    {
      Span<byte> pixels = bitmap.GetPixelSpan();
      int rowBytes = bitmap.RowBytes;

      for (int y = 0; y < height; y++)
      {
        // The slice drops row padding beyond width * 4 bytes.
        Span<byte> row = pixels.Slice(y * rowBytes, width * 4);

        for (int x = 0; x < width; x++)
        {
          if (row[(x * 4) + alphaOffset] == 0)
            continue;

          if (x < left) left = x;

          if (x > right) right = x;

          if (y < top) top = y;

          if (y > bottom) bottom = y;
        }
      }
    }
    else
    {
      // GetPixel is random access and converts to an 8-bit channel, so the
      // post-promotion types can be measured against the same threshold as a
      // native 8-bit load.
      for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
          if (bitmap.GetPixel(x, y).Alpha == 0)
            continue;

          if (x < left) left = x;

          if (x > right) right = x;

          if (y < top) top = y;

          if (y > bottom) bottom = y;
        }
    }

    // The extent is inclusive of both edge pixels: visible pixels from x = 2 to x = 5 give width
    // 4.
    return right < 0 ? null : new ExtentI(left, top, right - left + 1, bottom - top + 1);
  }
}
