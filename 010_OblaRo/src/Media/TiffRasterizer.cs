/*
 * Decodes TIFF images from a path or a seekable stream into a PNG-encoded Raster, downscaling
 * uniformly to fit a maximum resolution. LibTiff reads the file as packed RGBA ints, the rows are
 * flipped to top-first order, and the bytes are wrapped in a Skia image and drawn onto a surface
 * of the final size. CanHandle sniffs the byte-order header, and GetSize reads only the dimension
 * tags.
 */
using BitMiracle.LibTiff.Classic;
using OblaRo.IO;
using OblaRo.Spatial;
using SkiaSharp;

namespace OblaRo.Media
{
	[ServiceRegistration(CreationPolicy.Transient, typeof(ITiffRasterizer))]
	public class TiffRasterizer : ITiffRasterizer
	{
		public SizeI GetSize(string tiffPath)
		{
			using var tiff = Tiff.Open(tiffPath, "r") ?? throw new Exception("Could not open TIFF file.");
			return GetSize(tiff);
		}

		public SizeI GetSize(Stream input)
		{
			if (!input.CanSeek)
				throw new ArgumentException("TIFF stream must be seekable.", nameof(input));

			// Rewinds to 0 whatever the caller's position was, because LibTiff reads from the
			// start of the file.
			input.Position = 0;

			using var tiff = Tiff.ClientOpen("in-memory-tiff", "r", input, new TiffStream())
				?? throw new Exception("Could not open TIFF stream.");

			return GetSize(tiff);
		}

		public bool CanHandle(string imagePath)
		{
			return PathHelper.HasExtension(imagePath, ".tif", ".tiff");
		}

		public bool CanHandle(Stream input)
		{
			// Needs a seekable stream, since the position is restored after the peek.
			long originalPosition = input.Position;

			Span<byte> header = stackalloc byte[12];
			int read = input.Read(header);

			input.Position = originalPosition;

			// Twelve bytes are read, but a stream shorter than that is rejected before the first
			// four are checked.
			if (read < 12) return false;

			// "II" byte-order mark followed by version 42 (classic TIFF) or 43 (BigTIFF),
			// little-endian.
			bool little = header[0] == 0x49 && header[1] == 0x49 && header[2] is 0x2A or 0x2B && header[3] == 0x00;

			// "MM" byte-order mark with the version stored big-endian.
			bool big = header[0] == 0x4D && header[1] == 0x4D && header[2] == 0x00 && header[3] is 0x2A or 0x2B;

			return little || big;
		}

		public Raster Rasterize(string tiffPath, SizeI? maxResolution = null)
		{
			using var tiff = Tiff.Open(tiffPath, "r") ?? throw new Exception("Could not open TIFF file.");
			// A null limit becomes int.MaxValue on both axes, so the computed scale is clamped to
			// 1 and the image keeps its size.
			return Rasterize(tiff, maxResolution ?? new SizeI(int.MaxValue, int.MaxValue));
		}

		public Raster Rasterize(Stream inStream, SizeI? maxResolution = null)
		{
			if (!inStream.CanSeek)
				throw new ArgumentException("TIFF stream must be seekable.", nameof(inStream));

			// Classic TIFF reader needs random access.
			inStream.Position = 0;

			using var tiff = Tiff.ClientOpen("in-memory-tiff", "r", inStream, new TiffStream())
				?? throw new Exception("Could not open TIFF stream.");

			return Rasterize(tiff, maxResolution ?? new SizeI(int.MaxValue, int.MaxValue));
		}

		private static SizeI GetSize(Tiff tiff)
		{
			// Index 0 is the first value of the tag's field array.
			var width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
			var height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
			return new SizeI(width, height);
		}

		private static Raster Rasterize(Tiff tiff, SizeI maxResolution)
		{
			var decodeSize = GetSize(tiff);
			var width = decodeSize.Width;
			var height = decodeSize.Height;

			// Checking width*height*4 in long arithmetic keeps both the pixel count and the later
			// byte buffer within array limits, so the int products below cannot overflow.
			if (width <= 0 || height <= 0 || (long)width * height * 4 > Array.MaxLength)
				throw new Exception("Invalid TIFF image dimensions.");

			var count = width * height;
			var raster = new int[count];

			// LibTiff fills the raster with the bottom row first.
			if (!tiff.ReadRGBAImage(width, height, raster))
				throw new Exception("Failed to read TIFF content.");

			// Swaps row y with row height-1-y; for height 5 rows 0↔4 and 1↔3 swap, and the middle
			// row 2 stays in place.
			for (var y = 0; y < height / 2; y++)
			{
				var topRow = y * width;
				var bottomRow = (height - y - 1) * width;

				for (var x = 0; x < width; x++)
				{
					var top = raster[bottomRow + x];
					var bottom = raster[topRow + x];
					raster[bottomRow + x] = bottom;
					raster[topRow + x] = top;
				}
			}

			var pixelBytes = new byte[count * 4];
			// LibTiff packs red in the low byte, so on a little-endian machine each int becomes
			// the bytes R, G, B, A, which matches Rgba8888.
			Buffer.BlockCopy(raster, 0, pixelBytes, 0, pixelBytes.Length);

			using var pixelStream = new MemoryStream(pixelBytes);

			// For example, 4000x2000 into 1000x1000 gives min(0.25, 0.5) = 0.25, which makes the
			// output 1000x500.
			var scale = Math.Min(
				(float)maxResolution.Width / decodeSize.Width,
				(float)maxResolution.Height / decodeSize.Height);
			// The image is never upscaled.
			scale = Math.Min(1f, scale);
			var finalSize = decodeSize * scale;

			var sourceInfo = new SKImageInfo(width, height, SKColorType.Rgba8888);
			var targetInfo = new SKImageInfo(finalSize.Width, finalSize.Height, SKColorType.Rgba8888);

			using var sourceImage = SKImage.FromPixelCopy(sourceInfo, pixelStream);
			using var surface = SKSurface.Create(targetInfo);
			using var paint = new SKPaint();

			surface.Canvas.DrawImage(sourceImage, new SKRectI(0, 0, finalSize.Width, finalSize.Height));
			surface.Canvas.Flush();

			using var image = surface.Snapshot();
			using var data = image.Encode(SKEncodedImageFormat.Png, 80);
			// Returned to the caller undisposed; it is rewound at the next step so the caller can
			// read it from the start.
			var outputStream = new MemoryStream();

			data.SaveTo(outputStream);
			outputStream.Position = 0;
			return new Raster
			{
				Resolution = finalSize,
				Encoding = RasterEncoding.Png,
				PixelFormat = RasterPixelFormat.Rgba8888,
				Stream = outputStream,
			};
		}
	}
}
