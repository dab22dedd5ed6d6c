/*
 * Wraps one image file on disk so it can be rasterized, measured and rotated, and so removable
 * stickers can be added to and lifted from PNG files. A sticker is composited into the pixels. The
 * pixels it covers are saved as a PNG patch inside an "ocST" chunk, together with the image size,
 * the footprint, a CRC of the stamped region and optional settings JSON. Lifting a sticker decodes
 * the file and checks the size, the bounds and the CRC before pasting the patch back; any mismatch
 * leaves the sticker in the pixels for good. All pixel work uses one BGRA premultiplied working
 * format, so byte offsets and CRCs agree between stamping and checking. Writes go to a sibling
 * temp file, unload the media, then replace the original with retries.
 */
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Settings;
using OblaRo.Spatial;
using SkiaSharp;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Media
{
    [ServiceRegistration(CreationPolicy.Transient, typeof(IImageFile))]
    public class SkiaImageFile : MediaFile<IImageMedia>, IImageFile
    {
        /// <summary>
        /// The working format fixes the byte layout that the span arithmetic below relies on: four
        /// bytes per pixel, with alpha at offset 3 of each pixel.
        /// </summary>
        private const SKColorType WorkingColorType = SKColorType.Bgra8888;
        private const SKAlphaType WorkingAlphaType = SKAlphaType.Premul;
        private const int BytesPerPixel = 4;

        public SkiaImageFile(string path, IMediaContext mediaContext)
            : base(path, mediaContext)
        {

        }

        /// <summary>
        /// When stamp suppression is requested for a PNG whose sticker can be lifted, this returns
        /// the unstamped pixels at full size and ignores maxVerticalResolution. Otherwise the
        /// rasterizer runs with a square bound of maxVerticalResolution on both axes.
        /// </summary>
        public Raster GetImage(IImageParameters parameters, int maxVerticalResolution = Constants.MediaMaxVerticalResolutionDefault, CancellationToken token = default)
        {
            var path = Path ?? throw new Exception("No path specified.");
            // parameters may be null (GetDimensions and Rotate pass null), and then no suppression
            // is attempted.
            var stampName = parameters?.SuppressStampsWithName;
            if (stampName != null && IsPngPath(path))
            {
                // A null result means there is no matching record or it failed a check, so control
                // falls through to the normal rasterizer path.
                var original = DecodeUnstamped(path, stampName, out _);
                if (original != null)
                {
                    try
                    {
                        // The PNG bytes are produced before the finally block disposes the bitmap,
                        // so the returned stream does not depend on the bitmap.
                        var bytes = EncodePng(original);
                        return new Raster
                        {
                            Stream = new MemoryStream(bytes),
                            Encoding = RasterEncoding.Png,
                            PixelFormat = RasterPixelFormat.Bgra8888,
                            Resolution = new SizeI(original.Width, original.Height)
                        };
                    }
                    finally
                    {
                        original.Dispose();
                    }
                }
            }

            return MediaContext.ImageToolkit.Rasterizer.Rasterize(path, new SizeI(maxVerticalResolution, maxVerticalResolution));
        }

        protected override void VerifyFile(CancellationToken token)
        {
            // Base checks run first; after them only the extension is checked here, not the file
            // contents.
            base.VerifyFile(token);
            if (!FileManager.IsImagePath(Path))
                throw new FileFormatException("Invalid image format.");
        }

        /// <summary>
        /// Measures the raster that GetImage returns with null parameters, so stamps are not
        /// suppressed and the size is whatever the rasterizer produces under the default bound.
        /// </summary>
        public Size GetDimensions()
        {
            using var raster = GetImage(null);
            using var image = SKImage.FromEncodedData(raster.Stream) ?? throw new FileFormatException( "Failed to decode image stream.");
            return new Size(image.Width, image.Height);
        }

        /// <summary>
        /// Returns null when there is no valid matching record, when the JSON is empty (AddStamp
        /// stores "" when no settings were given), or when the value does not deserialize to
        /// ExhibitStickerSettings.
        /// </summary>
        public ExhibitStickerSettings GetStampSettings(string name)
        {
            if (!TryReadStampRecord(Path, name, out var record) || string.IsNullOrEmpty(record.SettingsJson))
                return null;

            try
            {
                var deserialized = MediaContext.PdfContentSerializer.Deserialize(record.SettingsJson);
                if (deserialized.TryCreateInstanceAs(typeof(ExhibitStickerSettings), out var instance)
                    && instance is ExhibitStickerSettings sticker)
                {
                    return sticker;
                }
            }
            catch (Exception ex)
            {
                // Deserialization failures are logged and swallowed, so callers see the same null
                // as for a missing record.
                Log.Warning($"Ignoring unreadable sticker settings on '{Path}': {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// True only when the chunk parses, matches the name and its stored size equals the PNG's
        /// dimensions. The CRC is not checked here, so a stamp reported present can still turn out
        /// to be permanent when removal is tried.
        /// </summary>
        public bool HasStamp(string name) => TryReadStampRecord(Path, name, out _);

        public async Task AddStamp(CanvasDrawing cd, string name, bool removePdfAnnotations = false,
            ExhibitStickerSettings settings = null)
        {
            var path = Path ?? throw new Exception("No path specified.");
            if (!IsPngPath(path))
                throw new InvalidOperationException("Can only stamp pngs");

            // When an existing matching sticker can be lifted, stamping starts from the restored
            // pixels, so a new sticker replaces the old one instead of stacking on it. With
            // removePdfAnnotations, "*" is passed as the name to match. Otherwise the file is
            // decoded as it is.
            var source = DecodeUnstamped(path, removePdfAnnotations ? "*" : name, out _) ?? DecodeWorking(path);
            try
            {
                var dpi = MediaContext.AppSettings.ImageStamper.RasterizeDpi;
                var pageHeight = dpi * 11; // Letter at the configured print DPI

                // Images shorter than a page are upsampled first, e.g. at 300 dpi a 1500-high
                // image becomes 3300 high. The saved file and the record keep that larger size.
                // upsampled stays null for taller images, which keeps ownership clear for the
                // separate dispose below.
                var upsampled = source.Height < pageHeight ? Upsample(source, pageHeight) : null;
                try
                {
                    var target = upsampled ?? source;
                    // The drawing is scaled by target height over 792; for a 3300-high target that
                    // is about 4.17.
                    var layer = RenderStickerLayer(cd, target.Info, target.Height / 792f);
                    try
                    {
                        // An empty footprint means the drawing left every pixel transparent, so
                        // nothing is written and no record is added.
                        var footprint = GetOpaqueFootprint(layer);
                        if (footprint.IsEmpty)
                        {
                            Log.Warning($"Exhibit sticker rendered nothing on '{path}'; file left unchanged.");
                            return;
                        }

                        // The patch must be copied before the layer is drawn, because compositing
                        // overwrites the original pixels under the sticker.
                        var patch = CopyRegion(target, footprint);
                        try
                        {
                            // Drawing mutates target in place; this is the source bitmap itself
                            // when no upsampling happened.
                            using (var canvas = new SKCanvas(target))
                                canvas.DrawBitmap(layer, 0, 0);

                            var png = EncodePng(target);

                            // The checksum is taken from the decode of the encoded file, not from
                            // the bitmap composited above.
                            uint crc;
                            // DecodeUnstamped later computes its CRC over a fresh decode of the
                            // saved file, so taking the CRC from the same kind of decode keeps the
                            // two values comparable.
                            using (var reDecoded = DecodeWorking(png))
                                crc = ComputeRegionCrc(reDecoded, footprint);

                            var record = new ImageStampRecord
                            {
                                Name = name,
                                ImageSize = new SizeI(target.Width, target.Height),
                                Patch = footprint,
                                RegionCrc = crc,
                                SettingsJson = settings == null
                                    ? ""
                                    : MediaContext.PdfContentSerializer.Serialize(settings.ToDataObject().ToDataValue()),
                                PatchPng = EncodePng(patch)
                            };

                            // The record chunk is added to the encoded bytes; EncodePng output
                            // carries no such chunk, so a re-encode in RemoveStamps drops it.
                            png = PngChunkCodec.Insert(png, "ocST", record.ToBytes());
                            await WriteReplacing(png);
                        }
                        finally
                        {
                            patch.Dispose();
                        }
                    }
                    finally
                    {
                        layer.Dispose();
                    }
                }
                finally
                {
                    upsampled?.Dispose();
                }
            }
            finally
            {
                source.Dispose();
            }
        }

        /// <summary>
        /// Quietly does nothing for a missing path or a non-PNG. If the sticker lifts, the restored
        /// pixels are written without the chunk, at the size recorded when stamping, which may be
        /// the upsampled size. If a record exists but fails a check, only the chunk is stripped and
        /// the sticker stays in the pixels.
        /// </summary>
        public async Task RemoveStamps(string name, bool removePdfAnnotations = false)
        {
            var path = Path;
            if (path == null || !IsPngPath(path))
                return;

            var restored = DecodeUnstamped(path, removePdfAnnotations ? "*" : name, out var hadRecord);
            try
            {
                if (restored != null)
                {
                    await WriteReplacing(EncodePng(restored));
                    return;
                }

                if (hadRecord)
                    await WriteReplacing(PngChunkCodec.Remove(File.ReadAllBytes(path), "ocST"));
            }
            finally
            {
                restored?.Dispose();
            }
        }

        public async Task Rotate(Angle angleClockwise, CancellationToken token = default)
        {
            // Angles under a hundredth of a degree count as no rotation, and the file is left
            // untouched.
            if (Math.Abs(angleClockwise.Degrees) < 0.01)
                return;

            // Rasterized with a 4096 bound, so larger images come out at the rasterizer's reduced
            // size before rotation.
            using var raster = GetImage(null, 4096, token);

            using var image = SKImage.FromEncodedData(raster.Stream);
            if (image == null)
                throw new FileFormatException("Failed to decode image stream.");

            var originalResolution = new SizeI(image.Width, image.Height);
            var height = image.Height;
            var width = image.Width;

            // For transposed angles the output canvas swaps width and height, e.g. a 400×300 image
            // gets a 300×400 surface.
            if (angleClockwise.IsTransposed)
            {
                var t = height;
                height = width;
                width = t;
            }

            var resolution = new SizeI(width, height);
            var info = new SKImageInfo(resolution.Width, resolution.Height, SKColorType.Bgra8888);

            using var surface = SKSurface.Create(info);
            var sourceBounds = SKRect.Create(0, 0, originalResolution.Width, originalResolution.Height);
            var destinationBounds = SKRect.Create(0, 0, info.Width, info.Height);

            // With the swapped sizes above, heightRatio is 400/300 ≈ 1.33 and widthRatio is 0.75.
            var heightRatio = (float)height / width;
            var widthRatio = (float)width / height;

            // Areas not covered by the image stay white, and transparent pixels are flattened onto
            // white.
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.RotateDegrees((float)angleClockwise.Degrees, destinationBounds.MidX, destinationBounds.MidY);
            // The scale is applied to drawing coordinates before the rotation. It stretches the
            // 300×400 destination rect into 400×300 about the centre, and the rotation then stands
            // it back up as 300×400 so it fills the surface.
            if (angleClockwise.IsTransposed)
                surface.Canvas.Scale(heightRatio, widthRatio, destinationBounds.MidX, destinationBounds.MidY);

            using (var paint = new SKPaint())
                surface.Canvas.DrawImage(image, sourceBounds, destinationBounds, new SKSamplingOptions( SKCubicResampler.Mitchell), paint);

            var extension = System.IO.Path.GetExtension(Path);

            // The temp file is named with ".stamping" plus the original extension, and
            // GetFirstAvailableFilePath picks a free name. FileMode.CreateNew then throws if that
            // name exists anyway.
            var tempPath = FileManager.GetFirstAvailableFilePath(System.IO.Path.ChangeExtension(Path, ".stamping" + extension));
            // GetSKEncodedImageFormat runs before the temp file is opened, so an unsupported
            // extension throws without creating a file.
            using (var snapshotImage = surface.Snapshot())
            using (SKData data = snapshotImage.Encode(GetSKEncodedImageFormat(), quality: 100))
            using (var stream = new FileStream(tempPath, FileMode.CreateNew))
                data.SaveTo(stream);

            // As in WriteReplacing, the media for this path is unloaded before the file is
            // replaced.
            await MediaContext.UnloadMedia(Path);
            await FileManager.ReplaceWithRetries(tempPath, Path);
        }

        private SKEncodedImageFormat GetSKEncodedImageFormat()
        {
            var extension = System.IO.Path.GetExtension(Path);
            // Only these three lowercase-compared extensions are accepted; ".jpeg" or ".gif"
            // throw.
            return extension?.ToLowerInvariant() switch
            {
                ".png" => SKEncodedImageFormat.Png,
                ".jpg" => SKEncodedImageFormat.Jpeg,
                ".bmp" => SKEncodedImageFormat.Bmp,
                _ => throw new InvalidOperationException("Image format not supported by this API."),
            };
        }

        #region Exhibit stickers

        /// <summary>
        /// A null-safe, case-insensitive extension test only; the file contents are not inspected.
        /// </summary>
        private static bool IsPngPath(string path) =>
            path?.EndsWith(".png", StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Any exception during reading or parsing is logged and reported as no record, so callers
        /// never see it.
        /// </summary>
        private static bool TryReadStampRecord(string path, string name, out ImageStampRecord record)
        {
            record = null;
            if (!IsPngPath(path) || !File.Exists(path))
                return false;

            try
            {
                // dimension is the size the PNG itself declares; it is compared with the stored
                // ImageSize below to catch images resized since stamping.
                if (!PngChunkCodec.TryReadChunk(path, "ocST", out var bytes, out var dimension)
                    || !ImageStampRecord.TryParse(bytes, out record))
                {
                    return false;
                }

                // A record left behind by a different sticker, or for a different image size,
                // does not count as having the stamp.
                if (!record.MatchesName(name) || record.ImageSize != dimension)
                {
                    record = null;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Warning($"Failed to read sticker record from '{path}': {ex.Message}");
                record = null;
                return false;
            }
        }

        /// <summary>
        /// Decodes the committed png with its sticker lifted back off, or returns <c>null</c>
        /// when the sticker must stay (permanent marks, changed pixels, no record, bad record).
        /// </summary>
        private static SKBitmap DecodeUnstamped(string path, string name, out bool hadRecord)
        {
            // hadRecord lets RemoveStamps tell a missing record from one that exists but cannot be
            // lifted.
            hadRecord = TryReadStampRecord(path, name, out var record);
            if (!hadRecord)
                return null;

            var bitmap = DecodeWorking(path);
            try
            {
                // The patch rectangle must be nonempty and lie inside the image; otherwise
                // CopyRegion-style row slicing in PasteRegion would run outside the pixel buffer.
                if (bitmap.Width != record.ImageSize.Width || bitmap.Height != record.ImageSize.Height
                    || record.Patch.Left < 0 || record.Patch.Top < 0
                    || record.Patch.Right > bitmap.Width || record.Patch.Bottom > bitmap.Height
                    || record.Patch.IsEmpty)
                {
                    Log.Warning($"Sticker record on '{path}' does not fit the image; treating the sticker as permanent.");
                    return DisposeAndNull(bitmap);
                }

                // Any change to a pixel inside the footprint since stamping alters the CRC.
                // Pasting the patch would then overwrite that change, so the sticker is kept
                // instead.
                if (ComputeRegionCrc(bitmap, record.Patch) != record.RegionCrc)
                {
                    Log.Warning($"Pixels under the sticker on '{path}' were changed outside OblaRo; treating the sticker as permanent.");
                    return DisposeAndNull(bitmap);
                }

                using var patch = DecodeWorking(record.PatchPng);
                if (patch.Width != record.Patch.Width || patch.Height != record.Patch.Height)
                {
                    Log.Warning($"Sticker patch on '{path}' has the wrong size; treating the sticker as permanent.");
                    return DisposeAndNull(bitmap);
                }

                // The caller takes ownership of the returned bitmap and must dispose it.
                PasteRegion(bitmap, patch, record.Patch);
                return bitmap;
            }
            catch (Exception ex)
            {
                Log.Warning($"Failed to lift sticker from '{path}': {ex.Message}");
                return DisposeAndNull(bitmap);
            }
        }

        /// <summary>
        /// Lets each failure branch release the bitmap and return null in one expression.
        /// </summary>
        private static SKBitmap DisposeAndNull(SKBitmap bitmap)
        {
            bitmap.Dispose();
            return null;
        }

        private static SKImageInfo WorkingInfo(int width, int height) =>
            new SKImageInfo(width, height, WorkingColorType, WorkingAlphaType);

        private static SKBitmap DecodeWorking(string path)
        {
            // This overload and the byte-array overload both funnel into the codec overload, so
            // every decode lands in the same working format.
            using var codec = SKCodec.Create(path) ?? throw new FileFormatException($"Failed to decode image '{path}'.");
            return DecodeWorking(codec);
        }

        private static SKBitmap DecodeWorking(byte[] png)
        {
            // CreateCopy copies the bytes into native memory, so the array is not pinned during
            // the decode.
            using var data = SKData.CreateCopy(png);
            using var codec = SKCodec.Create(data) ?? throw new FileFormatException("Failed to decode image bytes.");
            return DecodeWorking(codec);
        }

        private static SKBitmap DecodeWorking(SKCodec codec)
        {
            var info = WorkingInfo(codec.Info.Width, codec.Info.Height);
            var bitmap = new SKBitmap(info);
            var result = codec.GetPixels(info, bitmap.GetPixels());
            // IncompleteInput is accepted, so a truncated file yields a bitmap holding whatever
            // rows the codec managed to write.
            if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
            {
                bitmap.Dispose();
                throw new FileFormatException($"Failed to decode image: {result}.");
            }

            return bitmap;
        }

        private static byte[] EncodePng(SKBitmap bitmap)
        {
            using var image = SKImage.FromBitmap(bitmap) ?? throw new InvalidOperationException("Failed to wrap bitmap.");
            using var encoded = image.Encode(SKEncodedImageFormat.Png, 100)
                ?? throw new InvalidOperationException("Failed to encode PNG.");
            return encoded.ToArray();
        }

        private static SKBitmap Upsample(SKBitmap source, int destHeight)
        {
            // Width keeps the aspect ratio and is rounded up, e.g. 1000×1500 scaled to height 3300
            // gives 2200.
            var destWidth = (int)Math.Ceiling(destHeight * ((float)source.Width / source.Height));
            var destination = new SKBitmap(WorkingInfo(destWidth, destHeight));
            using var canvas = new SKCanvas(destination);
            using var image = SKImage.FromBitmap(source);
            using var paint = new SKPaint();
            canvas.Clear(SKColors.Transparent);
            canvas.DrawImage(
                image,
                new SKRect(0, 0, source.Width, source.Height),
                new SKRect(0, 0, destWidth, destHeight),
                new SKSamplingOptions(SKCubicResampler.Mitchell),
                paint);
            return destination;
        }

        /// <summary>
        /// Renders the sticker CanvasDrawing, scaled by <paramref name="scale"/>, over a transparent
        /// layer the size of <paramref name="pageInfo"/>.
        /// </summary>
        private static SKBitmap RenderStickerLayer(CanvasDrawing cd, SKImageInfo pageInfo, float scale)
        {
            // The layer matches the page size and starts fully transparent, so the footprint scan
            // finds only the pixels the drawing touched.
            var layer = new SKBitmap(WorkingInfo(pageInfo.Width, pageInfo.Height));
            using var canvas = new SKCanvas(layer);
            canvas.Clear(SKColors.Transparent);

            var parameters = new Drawing.SkiaDrawingParameters
            {
                ForceAll = true,
                DoNotTransformRoot = true
            };

            canvas.SetMatrix(new ScaleTranslateMatrix(new Vector(scale)));
            canvas.Draw(cd, parameters);
            canvas.Flush();
            return layer;
        }

        /// <summary>The sticker footprint: bounding box of nonzero alpha plus a pixel of slack.</summary>
        private static ExtentI GetOpaqueFootprint(SKBitmap layer)
        {
            // Only the alpha byte is tested. Rows are sliced from RowBytes rather than width × 4,
            // so any row padding is skipped.
            ReadOnlySpan<byte> pixels = layer.GetPixelSpan();
            var rowBytes = layer.RowBytes;
            var minX = int.MaxValue;
            var minY = int.MaxValue;
            var maxX = -1;
            var maxY = -1;

            for (int y = 0; y < layer.Height; y++)
            {
                var row = pixels.Slice(y * rowBytes, layer.Width * BytesPerPixel);
                for (int x = 0; x < layer.Width; x++)
                {
                    if (row[x * BytesPerPixel + 3] == 0)
                        continue;

                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }

            // maxX stays -1 only when no pixel had nonzero alpha.
            if (maxX < 0)
                return default;

            // The box grows by one pixel on each side and is clamped to the layer. For example,
            // alpha at x 10–20 and y 5–8 gives left 9, top 4, width 13 and height 6.
            minX = Math.Max(0, minX - 1);
            minY = Math.Max(0, minY - 1);
            maxX = Math.Min(layer.Width - 1, maxX + 1);
            maxY = Math.Min(layer.Height - 1, maxY + 1);
            return new ExtentI(minX, minY, maxX - minX + 1, maxY - minY + 1);
        }

        /// <summary>
        /// Copies row by row because the source and the patch each have their own RowBytes. The
        /// region must lie inside the source; AddStamp's footprint is clamped to the layer, which
        /// has the target's size.
        /// </summary>
        private static SKBitmap CopyRegion(SKBitmap source, ExtentI region)
        {
            var patch = new SKBitmap(WorkingInfo(region.Width, region.Height));
            ReadOnlySpan<byte> src = source.GetPixelSpan();
            Span<byte> dst = AsWritable(patch.GetPixelSpan());

            for (int y = 0; y < region.Height; y++)
            {
                var srcRow = src.Slice((region.Top + y) * source.RowBytes + region.Left * BytesPerPixel, region.Width * BytesPerPixel);
                var dstRow = dst.Slice(y * patch.RowBytes, region.Width * BytesPerPixel);
                srcRow.CopyTo(AsWritable(dstRow));
            }

            return patch;
        }

        /// <summary>
        /// The inverse of CopyRegion; the caller has already checked that the region fits the
        /// target and matches the patch size.
        /// </summary>
        private static void PasteRegion(SKBitmap target, SKBitmap patch, ExtentI region)
        {
            ReadOnlySpan<byte> src = patch.GetPixelSpan();
            Span<byte> dst = AsWritable(target.GetPixelSpan());

            for (int y = 0; y < region.Height; y++)
            {
                var srcRow = src.Slice(y * patch.RowBytes, region.Width * BytesPerPixel);
                var dstRow = dst.Slice((region.Top + y) * target.RowBytes + region.Left * BytesPerPixel, region.Width * BytesPerPixel);
                srcRow.CopyTo(AsWritable(dstRow));
            }
        }

        /// <summary>
        /// The CRC covers only the region's pixel bytes, row by row, so padding and pixels outside
        /// the footprint do not affect it. It uses the same CRC32 helper as the PNG chunk codec.
        /// </summary>
        private static uint ComputeRegionCrc(SKBitmap bitmap, ExtentI region)
        {
            ReadOnlySpan<byte> pixels = bitmap.GetPixelSpan();
            var crc = PngChunkCodec.Crc32.Begin();
            for (int y = 0; y < region.Height; y++)
            {
                var row = pixels.Slice((region.Top + y) * bitmap.RowBytes + region.Left * BytesPerPixel, region.Width * BytesPerPixel);
                crc = PngChunkCodec.Crc32.Update(crc, row);
            }
            return PngChunkCodec.Crc32.Finish(crc);
        }

        private static unsafe Span<byte> AsWritable(ReadOnlySpan<byte> span)
        {
            fixed (byte* pinned = &span.GetPinnableReference())
                return new Span<byte>(pinned, span.Length);
        }

        /// <summary>
        /// Writes the bytes to a sibling file, then replaces the path with it.
        /// </summary>
        private async Task WriteReplacing(byte[] png)
        {
            var path = Path;
            // The temp name gets ".stamping.png" and is made unique. Media is unloaded before the
            // replace, matching the order in Rotate.
            var tempPath = FileManager.GetFirstAvailableFilePath(System.IO.Path.ChangeExtension(path, ".stamping.png"));
            await File.WriteAllBytesAsync(tempPath, png);
            await MediaContext.UnloadMedia(path);
            await FileManager.ReplaceWithRetries(tempPath, path);
        }

        #endregion
    }
}
