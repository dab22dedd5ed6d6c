/*
 * Runs text recognition on rasters through Apple Vision and returns words in top-down normalized
 * boxes. Availability is probed lazily, cached, and checked before every recognition. A raster
 * becomes a CGImage either by wrapping its raw pixels or by decoding its encoded bytes. The image
 * is then read twice, by the accurate recognizer with language correction and by the fast one
 * without, and the two line lists are merged before words are collected. WarmUp runs one
 * recognition on an embedded page at most once per instance.
 */
using OblaRo.Interop;
using OblaRo.Services.TextRecognition;
using OblaRo.Spatial;

namespace OblaRo.Media;

public sealed class MacVisionOcrEngine : IOcrEngine
{
	/// <summary>
	/// The probe result is null when Vision can be used; otherwise it holds the reason, which
	/// Recognize throws as an InvalidOperationException.
	/// </summary>
	public bool IsAvailable => _unavailable.Value is null;

	public string? UnavailableReason => _unavailable.Value;

	static string? Probe()
	{
		if (!OperatingSystem.IsMacOS())
			return "Apple Vision is only available on macOS.";

		try { return Vision.Probe(); }
		catch (Exception exception) { return exception.Message; }
	}

	public OcrResult Recognize(Raster raster, CancellationToken ct)
	{
		var reason = _unavailable.Value;
		if (reason is not null)
			throw new InvalidOperationException(reason);

		ct.ThrowIfCancellationRequested();

		// These starting values are replaced by the decoded image's own size inside the callback,
		// so the result reports the size Vision actually read.
		var width = raster.Resolution.Width;
		var height = raster.Resolution.Height;
		var words = new List<OcrWord>();
		WithCGImage(raster, image =>
		{
			width = (int) ImageIO.CGImageGetWidth(image);
			height = (int) ImageIO.CGImageGetHeight(image);

			var accurate = Vision.RecognizeText(image, Vision.RecognitionLevelAccurate, languageCorrection: true);
			// Cancellation is checked between the two passes; a pass already running is not
			// interrupted by this code.
			ct.ThrowIfCancellationRequested();
			var fast = Vision.RecognizeText(image, Vision.RecognitionLevelFast, languageCorrection: false);

			var index = 0;
			// Each merged line gets one index shared by all its words, so words of the same line
			// can be grouped again; accurate lines come first, then the fast lines that were
			// added.
			foreach (var line in Merge(accurate, fast))
			{
				foreach (var (text, box) in line.Words)
					words.Add(new OcrWord(text, Flip(box), line.Confidence, index));
				index++;
			}
		});

		return new OcrResult(words, width, height);
	}

	/// <summary>
	/// Pairs the two recognizers. The accurate pass owns every line it could
	/// read; the fast pass contributes lines whose box it found and the
	/// accurate pass did not. Lines reported again are dropped.
	/// </summary>
	internal static List<Vision.Line> Merge(
		IReadOnlyList<Vision.Line> accurate, IReadOnlyList<Vision.Line> fast)
	{
		// Fast lines are compared only with accurate lines, not with each other, and accurate
		// lines are never removed.
		var merged = new List<Vision.Line>(accurate);
		foreach (var candidate in fast)
			if (!accurate.Any(a => SameLine(a.Box, candidate.Box)))
				merged.Add(candidate);
		return merged;
	}

	internal static bool SameLine(CG.CGRect a, CG.CGRect b)
	{
		// Each overlap is the shared span of the two intervals, negative when they are apart.
		// Lines match when they share more than half the shorter height and any horizontal span:
		// boxes at y 0.10 and 0.12, both 0.04 tall, share 0.02, which equals half of 0.04 and so
		// is not a match.
		var vertical = Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y);
		var horizontal = Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X);
		return vertical > 0.5 * Math.Min(a.Height, b.Height) && horizontal > 0;
	}

	public void WarmUp(CancellationToken ct)
	{
		// The exchange sets the flag and returns its old value, so only the first caller proceeds;
		// an unavailable engine returns before setting it.
		if (!IsAvailable || Interlocked.Exchange(ref _warmedUp, 1) == 1)
			return;

		using var stream = typeof(MacVisionOcrEngine).Assembly.GetManifestResourceStream(WarmUpResource)
		                   ?? throw new InvalidOperationException($"The embedded warm-up page {WarmUpResource} is missing.");
		using var raster = new Raster
		{
			Stream = stream,
			Encoding = RasterEncoding.Png,
			PixelFormat = RasterPixelFormat.Bgra8888,
			Resolution = new SizeI(1700, 2200),
		};
		// The declared resolution only seeds the width and height, which Recognize replaces with
		// the decoded PNG's own size.
		Recognize(raster, ct);
	}

	/// <summary>
	/// The y axis is mirrored within the unit square: a box at y 0.1 with height 0.05 gets a top of
	/// 1 − 0.1 − 0.05 = 0.85.
	/// </summary>
	internal static NormalizedBox Flip(CG.CGRect r) => new(
		(float) r.X,
		(float) (1.0 - r.Y - r.Height),
		(float) r.Width,
		(float) r.Height);

	static void WithCGImage(Raster raster, Action<IntPtr> use)
	{
		switch (raster.Encoding)
		{
			case RasterEncoding.Raw: WithRawImage(raster, use); break;
			default: WithEncodedImage(raster, use); break;
		}
	}

	static void WithRawImage(Raster raster, Action<IntPtr> use)
	{
		var width = raster.Resolution.Width;
		var height = raster.Resolution.Height;
		// Without an explicit stride, rows are taken as tightly packed four-byte pixels: a width
		// of 1224 gives 4896 bytes, and 1584 rows then need at least 7,755,264 bytes.
		var stride = raster.Stride ?? width * 4;

		var bitmapInfo = raster.PixelFormat switch
		{
			RasterPixelFormat.Rgba8888 => CG.BitmapInfoRgbaLast,
			RasterPixelFormat.Bgra8888 => CG.BitmapInfoBgraPremultiplied,
			_ => throw new NotSupportedException($"Raw raster pixel format {raster.PixelFormat} is not supported for OCR."),
		};

		var pixels = ReadAll(raster.Stream!);
		if (pixels.Length < stride * height)
			throw new InvalidDataException("The raster holds fewer bytes than its size and stride require.");

		// The array stays pinned until the image and the provider wrapping its address have both
		// been released.
		var pin = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
		try
		{
			var provider = CG.CGDataProviderCreateWithData(pin.AddrOfPinnedObject(), pixels.Length);
			if (provider == IntPtr.Zero)
				throw new InvalidOperationException("Failed to wrap the raster pixels.");

			try
			{
				var space = CG.CGColorSpaceCreateDeviceRGB();
				try
				{
					var image = CG.CGImageCreate(width, height, 8, 32, stride, space, bitmapInfo, provider);
					if (image == IntPtr.Zero)
						throw new InvalidOperationException("Failed to create an image over the raster pixels.");

					try { use(image); }
					finally { ImageIO.CGImageRelease(image); }
				}
				finally { CG.CGColorSpaceRelease(space); }
			}
			finally { CG.CGDataProviderRelease(provider); }
		}
		finally { pin.Free(); }
	}

	static void WithEncodedImage(Raster raster, Action<IntPtr> use)
	{
		var bytes = ReadAll(raster.Stream!);
		var data = CF.CFDataCreate(IntPtr.Zero, bytes, bytes.Length);
		if (data == IntPtr.Zero)
			throw new InvalidOperationException("Failed to read the encoded raster.");

		try
		{
			var source = ImageIO.CGImageSourceCreateWithData(data, IntPtr.Zero);
			if (source == IntPtr.Zero)
				throw new InvalidOperationException("The encoded raster could not be decoded.");

			try
			{
				var image = ImageIO.CGImageSourceCreateImageAtIndex(source, 0, IntPtr.Zero);
				if (image == IntPtr.Zero)
					throw new InvalidOperationException("The encoded raster has no decodable image.");

				try { use(image); }
				finally { ImageIO.CGImageRelease(image); }
			}
			finally { CF.CFRelease(source); }
		}
		finally { CF.CFRelease(data); }
	}

	static byte[] ReadAll(Stream stream)
	{
		// A MemoryStream whose exposed buffer is exactly its contents is used without copying, as
		// with the raw streams from the PDF rasterizer; any other stream is rewound when it can
		// seek, then copied.
		if (stream is MemoryStream memory && memory.TryGetBuffer(out var buffer)
		    && buffer.Offset == 0 && buffer.Count == buffer.Array!.Length)
			return buffer.Array!;

		if (stream.CanSeek)
			stream.Position = 0;

		using var copy = new MemoryStream();
		stream.CopyTo(copy);
		return copy.ToArray();
	}

	/// <summary>
	/// Lazy runs Probe at most once, on first access through IsAvailable, UnavailableReason or
	/// Recognize, and keeps the result for the engine's lifetime.
	/// </summary>
	readonly Lazy<string?> _unavailable = new(Probe);
	int _warmedUp;

	internal const string WarmUpResource = "OblaRo.Platforms.MacOs.Media.OcrWarmUp.png";
}
