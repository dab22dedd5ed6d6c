/*
 * Decodes HEIC/HEIF images through ImageIO into PNG-encoded rasters and reports their displayed
 * dimensions. Each public entry point turns a path into a CFURL, or a stream into CFData, and
 * opens an image source over it. It hands that source to a static helper, which owns and releases
 * it; the caller releases the URL or data afterwards, once the source is gone. Sizes come from the
 * first image's property dictionary with EXIF orientation applied. Rasterizing asks ImageIO for a
 * thumbnail of the first image, capped to the requested bounds.
 */
using System.Text;
using OblaRo.Interop;
using OblaRo.IO;
using OblaRo.Spatial;

namespace OblaRo.Media;

public class MacHeicRasterizer : IHeicRasterizer
{
	public Raster Rasterize(string inputPath, SizeI? maxResolution = null)
	{
		var url = CreateUrl(inputPath);
		// The source is created inline and passed straight in; RasterizeSource checks it for null
		// and releases it, so nothing more is released here than the URL.
		try { return RasterizeSource(ImageIO.CGImageSourceCreateWithURL(url, IntPtr.Zero), maxResolution); }
		finally { CF.CFRelease(url); }
	}

	public Raster Rasterize(Stream input, SizeI? maxResolution = null)
	{
		var data = CreateDataFromStream(input);
		try { return RasterizeSource(ImageIO.CGImageSourceCreateWithData(data, IntPtr.Zero), maxResolution); }
		finally { CF.CFRelease(data); }
	}

	public SizeI GetSize(string imagePath)
	{
		var url = CreateUrl(imagePath);
		try { return GetSizeFromSource(ImageIO.CGImageSourceCreateWithURL(url, IntPtr.Zero)); }
		finally { CF.CFRelease(url); }
	}

	public SizeI GetSize(Stream input)
	{
		var data = CreateDataFromStream(input);
		try { return GetSizeFromSource(ImageIO.CGImageSourceCreateWithData(data, IntPtr.Zero)); }
		finally { CF.CFRelease(data); }
	}

	public bool CanHandle(string imagePath) => PathHelper.HasExtension(imagePath, ".heic", ".heif");

	public bool CanHandle(Stream input)
	{
		// The header is read and the position restored before any check, so the caller's stream is
		// left where it was whatever the outcome.
		var position = input.Position;
		Span<byte> header = stackalloc byte[12];
		var read = input.Read(header);
		input.Position = position;
		if (read < 12)
			return false;

		// In an ISO base media file the first box is the file-type box: bytes 4 to 7 hold its type
		// and bytes 8 to 11 the major brand; compatible brands later in the box are not examined.
		if (header[4] != 'f' || header[5] != 't' || header[6] != 'y' || header[7] != 'p')
			return false;

		var brand = Encoding.ASCII.GetString(header.Slice(8, 4));
		// For example a major brand of "mif1" is accepted, while "avif" or any brand not listed is
		// rejected.
		return brand switch
		{
			"heic" or "heix" or "heim" or "heis" or "hevc" or "hevx" => true,
			"mif1" or "msf1" => true,
			"avif" or "avis" => false,
			_ => false,
		};
	}

	static IntPtr CreateUrl(string path)
	{
		var cfPath = CF.String(path);
		if (cfPath == IntPtr.Zero)
			throw new Exception("Invalid HEIC path.");

		try
		{
			var url = CF.CFURLCreateWithFileSystemPath(IntPtr.Zero, cfPath, 0, false);
			if (url == IntPtr.Zero)
				throw new Exception("Invalid HEIC path.");
			return url;
		}
		finally { CF.CFRelease(cfPath); }
	}

	static IntPtr CreateDataFromStream(Stream input)
	{
		if (!input.CanSeek)
			throw new ArgumentException("HEIC stream must be seekable.", nameof(input));

		// The stream is rewound to its start, so unlike CanHandle this reads the whole stream
		// regardless of where the caller left it, and leaves it at the end.
		input.Position = 0;
		using var buffer = new MemoryStream();
		input.CopyTo(buffer);
		// GetBuffer returns the backing array, which can be longer than the data, so the length
		// passed below limits the bytes to those actually written.
		var bytes = buffer.GetBuffer();
		var data = CF.CFDataCreate(IntPtr.Zero, bytes, (nint) buffer.Length);
		if (data == IntPtr.Zero)
			throw new Exception("Failed to read HEIC stream.");
		return data;
	}

	static SizeI GetSizeFromSource(IntPtr source)
	{
		if (source == IntPtr.Zero)
			throw new Exception("Failed to open HEIC content.");

		// The size reported here is the displayed size, with EXIF rotation applied.
		// RasterizeSource uses the displayed size as well, because the thumbnail call applies the
		// transform itself.
		try { return GetPixelDimensions(source, applyOrientation: true); }
		finally { CF.CFRelease(source); }
	}

	static Raster RasterizeSource(IntPtr source, SizeI? maxResolution)
	{
		if (source == IntPtr.Zero)
			throw new Exception("Failed to open HEIC content.");

		try
		{
			var native = GetPixelDimensions(source, applyOrientation: true);
			var bounds = maxResolution ?? new SizeI(int.MaxValue, int.MaxValue);
			// The scale never exceeds 1, so images are only shrunk; with no bound both ratios are
			// huge and the scale is 1. For example a 4000 by 3000 image with bounds 2000 by 2000
			// gives min(0.5, 0.667) = 0.5.
			var scale = Math.Min(1f, Math.Min((float) bounds.Width / native.Width, (float) bounds.Height / native.Height));
			// The thumbnail limit applies to the longest side, so the scale is applied to the
			// larger dimension: 4000 × 0.5 gives a target of 2000 and a 2000 by 1500 thumbnail.
			var target = (int) Math.Round(Math.Max(native.Width, native.Height) * scale);

			var thumbnail = CreateThumbnail(source, target);
			if (thumbnail == IntPtr.Zero)
				throw new Exception("Failed to decode HEIC content.");

			try
			{
				// The reported resolution is read back from the decoded thumbnail rather than
				// derived from the target.
				var size = new SizeI((int) ImageIO.CGImageGetWidth(thumbnail), (int) ImageIO.CGImageGetHeight(thumbnail));
				var png = ImageIO.EncodePng(thumbnail);
				return new Raster
				{
					Resolution = size,
					Encoding = RasterEncoding.Png,
					PixelFormat = RasterPixelFormat.Rgba8888,
					Stream = png,
				};
			}
			finally { ImageIO.CGImageRelease(thumbnail); }
		}
		finally { CF.CFRelease(source); }
	}

	static IntPtr CreateThumbnail(IntPtr source, int maxPixelSize)
	{
		// The pixel limit is boxed as a CFNumber because the options dictionary holds only CF
		// objects; GetIntValue reads numbers back with the same type code.
		var size = CF.CFNumberCreate(IntPtr.Zero, 9, ref maxPixelSize);
		try
		{
			// These options make ImageIO decode the full image even when an embedded thumbnail
			// exists, rotate it by its orientation, and cap its longest side at maxPixelSize.
			IntPtr[] keys =
			[
				ImageIO.kCGImageSourceCreateThumbnailFromImageAlways,
				ImageIO.kCGImageSourceCreateThumbnailWithTransform,
				ImageIO.kCGImageSourceThumbnailMaxPixelSize,
			];
			IntPtr[] values = [CF.kCFBooleanTrue, CF.kCFBooleanTrue, size];
			var options = CF.CFDictionaryCreate(
				IntPtr.Zero, keys, values, keys.Length, CF.kCFTypeDictionaryKeyCallBacks, CF.kCFTypeDictionaryValueCallBacks);
			// Index 0 is the first image in the container; the options and the CFNumber are
			// released once the thumbnail call returns.
			try { return ImageIO.CGImageSourceCreateThumbnailAtIndex(source, 0, options); }
			finally { CF.CFRelease(options); }
		}
		finally { CF.CFRelease(size); }
	}

	static SizeI GetPixelDimensions(IntPtr source, bool applyOrientation = false)
	{
		var properties = ImageIO.CGImageSourceCopyPropertiesAtIndex(source, 0, IntPtr.Zero);
		if (properties == IntPtr.Zero)
			throw new Exception("Failed to read HEIC properties.");

		try
		{
			var width = GetIntValue(properties, ImageIO.kCGImagePropertyPixelWidth);
			var height = GetIntValue(properties, ImageIO.kCGImagePropertyPixelHeight);
			// Missing keys read as 0 through GetIntValue, so absent dimensions fail here rather
			// than producing an empty size.
			if (width <= 0 || height <= 0)
				throw new Exception("HEIC content reports no dimensions.");

			if (applyOrientation)
			{
				var orientation = GetIntValue(properties, ImageIO.kCGImagePropertyOrientation);
				// EXIF orientations 5 to 8 include a quarter-turn, so width and height are
				// swapped; a missing orientation reads as 0 and leaves the size unchanged.
				if (orientation >= 5 && orientation <= 8)
					return new SizeI(height, width);
			}

			return new SizeI(width, height);
		}
		finally { CF.CFRelease(properties); }
	}

	static int GetIntValue(IntPtr dictionary, IntPtr key)
	{
		var value = CF.CFDictionaryGetValue(dictionary, key);
		// An absent key yields 0, which callers treat as no value.
		if (value == IntPtr.Zero)
			return 0;

		var result = 0;
		CF.CFNumberGetValue(value, 9, ref result);
		return result;
	}
}
