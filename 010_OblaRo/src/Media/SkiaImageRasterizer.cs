/*
 * Detects and loads image files for rasterization. HEIC and TIFF input goes to dedicated
 * rasterizers, and the common web and bitmap formats are handled with Skia. Every public method
 * asks the HEIC rasterizer first, then the TIFF one, and only then falls back to Skia. In that
 * fallback, Rasterize does not decode pixels: it wraps the still-encoded data in a Raster together
 * with the sniffed encoding and the size read from the header. The stream helpers restore the
 * stream position, so one stream can be probed and then rasterized.
 */
using OblaRo.Spatial;
using OblaRo.IO;
using System;
using System.Text;
using SkiaSharp;
using System.IO;

namespace OblaRo.Media
{
	[ServiceRegistration(CreationPolicy.Transient, typeof(IImageRasterizer))]
	public class SkiaImageRasterizer : IImageRasterizer
	{
		public SkiaImageRasterizer(ITiffRasterizer tiff, IHeicRasterizer heic)
		{
			_heicRasterizer = heic;
			_tiffRasterizer = tiff;
		}

		/// <summary>
		/// The path check looks only at the file extension, while the stream overload inspects the
		/// leading bytes.
		/// </summary>
		public bool CanHandle(String imagePath)
		{
			if (_heicRasterizer.CanHandle(imagePath))
				return true;

			if (_tiffRasterizer.CanHandle(imagePath))
				return true;

			return PathHelper.HasExtension(imagePath, ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".ico", ".webp");
		}

		public bool CanHandle(Stream input)
		{
			if (_heicRasterizer.CanHandle(input))
				return true;

			if (_tiffRasterizer.CanHandle(input))
				return true;

			return SniffFormat(input) != RasterEncoding.Undefined;
		}

		public SizeI GetSize(string imagePath)
		{
			if (_heicRasterizer.CanHandle(imagePath))
				return _heicRasterizer.GetSize(imagePath);

			if (_tiffRasterizer.CanHandle(imagePath))
				return _tiffRasterizer.GetSize(imagePath);

			return GetSizeInternal(imagePath);
		}

		public SizeI GetSize(Stream input)
		{
			if (_heicRasterizer.CanHandle(input))
				return _heicRasterizer.GetSize(input);

			if (_tiffRasterizer.CanHandle(input))
				return _tiffRasterizer.GetSize(input);

			return GetSizeInternal(input);
		}

		public Raster Rasterize(Stream input, SizeI? maxResolution = null)
		{
			if (_heicRasterizer.CanHandle(input))
				return _heicRasterizer.Rasterize(input, maxResolution);

			if (_tiffRasterizer.CanHandle(input))
				return _tiffRasterizer.Rasterize(input, maxResolution);

			// Sniffing and size reading both rewind, so the caller's stream becomes Raster.Stream
			// at the position it had on entry.
			var encoding = SniffFormat(input);
			if (encoding == RasterEncoding.Undefined)
				throw new InvalidOperationException("Unsupported image format.");

			return new Raster()
			{
				Resolution = GetSizeInternal(input),
				Encoding = encoding,
				PixelFormat = RasterPixelFormat.Bgra8888,
				Stream = input,
			};
		}

		public Raster Rasterize(String inputPath, SizeI? maxResolution = null)
		{
			if (_heicRasterizer.CanHandle(inputPath))
				return _heicRasterizer.Rasterize(inputPath, maxResolution);

			if (_tiffRasterizer.CanHandle(inputPath))
				return _tiffRasterizer.Rasterize(inputPath, maxResolution);

			// The whole file is copied into memory, so the returned raster does not keep the file
			// open.
			var ms = new MemoryStream(File.ReadAllBytes(inputPath)) { Position = 0 };
			var encoding = SniffFormat(ms);
			if (encoding == RasterEncoding.Undefined)
				throw new InvalidOperationException("Unsupported image format.");

			return new Raster()
			{
				Resolution = GetSizeInternal(ms),
				Encoding = encoding,
				PixelFormat = RasterPixelFormat.Bgra8888,
				Stream = ms,
			};
		}


		private static SizeI GetSizeInternal(String path)
		{
			// DecodeBounds reads only the header to get the dimensions, without decoding pixels.
			var info = SKBitmap.DecodeBounds(path);
			return new SizeI(info.Width, info.Height);
		}

		private static SizeI GetSizeInternal(Stream stream)
		{
			var pos = stream.Position;

			// Passing false leaves the caller's stream open when the managed wrapper is disposed.
			using var managed = new SKManagedStream(stream, false);
			using var codec = SKCodec.Create(managed);

			// Data that Skia cannot parse yields a null codec and so a 0x0 size instead of an
			// exception.
			var info = codec?.Info ?? SKImageInfo.Empty;
			stream.Position = pos;

			return new SizeI(info.Width, info.Height);
		}

		/// <summary>
		/// Reads 12 header bytes and rewinds; a stream with fewer than 12 bytes left is always
		/// Undefined.
		/// </summary>
		private static RasterEncoding SniffFormat(Stream s)
		{
			var pos = s.Position;

			Span<byte> h = stackalloc byte[12];
			int n = s.Read(h);
			s.Position = pos;
			if (n < 12) return RasterEncoding.Undefined;

			// JPEG
			if (h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF)
				return RasterEncoding.Jpeg;

			// PNG
			if (h[0] == 0x89 && h[1] == 0x50 && h[2] == 0x4E && h[3] == 0x47)
				return RasterEncoding.Png;

			// GIF87a / GIF89a
			if (h[0] == 'G' && h[1] == 'I' && h[2] == 'F' && h[3] == '8')
				return RasterEncoding.Gif;

			// WebP: "RIFF????WEBP"
			if (h[0] == 'R' && h[1] == 'I' && h[2] == 'F' && h[3] == 'F' &&
				h[8] == 'W' && h[9] == 'E' && h[10] == 'B' && h[11] == 'P')
				return RasterEncoding.WebP;

			// BMP
			if (h[0] == 'B' && h[1] == 'M')
				return RasterEncoding.Bmp;

			// ICO / CUR (00 00 01 00 or 00 00 02 00)
			if (h[0] == 0x00 && h[1] == 0x00 && (h[2] == 0x01 || h[2] == 0x02) && h[3] == 0x00)
				return RasterEncoding.Ico;

			// Any other signature, including TIFF and HEIC, is Undefined here; those are
			// recognised only by the dedicated rasterizers.
			return RasterEncoding.Undefined;
		}

		private readonly IHeicRasterizer _heicRasterizer;
		private readonly ITiffRasterizer _tiffRasterizer;
	}
}
