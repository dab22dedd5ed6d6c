/*
 * Renders PDF pages to bitmaps with CoreGraphics. The outer class opens a private session per
 * call, or accepts one from BeginSession, and wraps failures in RasterizerException. Each session
 * copies the whole document into memory and builds a CFData, data provider and PDF document chain
 * over it. One lock guards every use of that chain, so pages can be measured and drawn from
 * several threads, while Dispose releases the chain in reverse order. Page sizes are in points
 * with page rotation applied, and rendering scales each page to the requested pixel height.
 */
using OblaRo.Interop;
using OblaRo.IO;
using OblaRo.Spatial;

namespace OblaRo.Media;

public class MacPdfRasterizer : IPdfRasterizer
{
	public bool PrefersSinglePass => false;

	public IPdfRasterizerSession BeginSession(string pdfPath)
		=> new MacPdfRasterizerSession(pdfPath);

	public IPdfRasterizerSession BeginSession(Stream pdfStream)
		=> new MacPdfRasterizerSession(pdfStream);

	public bool CanHandle(string docPath) => PathHelper.HasExtension(docPath, ".pdf");

	/// <summary>
	/// Streams are accepted without inspecting their content.
	/// </summary>
	public bool CanHandle(Stream input) => true;

	/// <summary>
	/// The size is in PDF points, not pixels, with a 90 or 270 degree page rotation already
	/// swapping width and height.
	/// </summary>
	public Size GetSize(string docPath, int pageNumber)
	{
		using var session = new MacPdfRasterizerSession(docPath);
		return session.GetPageSize(pageNumber);
	}

	public Size GetSize(Stream inputStream, int pageNumber)
	{
		using var session = new MacPdfRasterizerSession(inputStream);
		return session.GetPageSize(pageNumber);
	}

	public Raster Rasterize(string pdfPath, DocumentRasterizerOptions options)
	{
		using var session = BeginSession(pdfPath);
		return Rasterize(session, options);
	}

	public Raster Rasterize(Stream pdfStream, DocumentRasterizerOptions options)
	{
		using var session = BeginSession(pdfStream);
		return Rasterize(session, options);
	}

	public Raster Rasterize(IPdfRasterizerSession session, DocumentRasterizerOptions options)
	{
		// Only sessions created by this rasterizer carry the CoreGraphics document, so any other
		// session type is rejected.
		if (session is not MacPdfRasterizerSession macSession)
			throw new InvalidOperationException();

		try { return macSession.Rasterize(options); }
		catch (Exception exc) when (exc is not RasterizerException)
		{
			throw new RasterizerException(
				"An error ocurred while rasterizing the PDF.",
				macSession.Path ?? string.Empty,
				exc);
		}
	}

	sealed class MacPdfRasterizerSession : IPdfRasterizerSession
	{
		const int HighInterpolationQuality = 3;

		IntPtr _data;
		IntPtr _provider;
		IntPtr _document;
		bool _disposed;
		/// <summary>
		/// Every public member takes this lock, so page access and rendering never overlap with
		/// each other or with Dispose releasing the native handles.
		/// </summary>
		readonly object _gate = new();

		public MacPdfRasterizerSession(string pdfPath)
		{
			Path = pdfPath;
			// The file is read whole into memory before opening, so the session holds no open file
			// handle.
			Open(File.ReadAllBytes(pdfPath));
		}

		public MacPdfRasterizerSession(Stream pdfStream)
		{
			// The stream is copied from its current position to its end; Path stays null for
			// stream-backed sessions.
			using var buffer = new MemoryStream();
			pdfStream.CopyTo(buffer);
			Open(buffer.ToArray());
		}

		void Open(byte[] pdfBytes)
		{
			// Each step runs only when the previous one produced a handle, so a failure anywhere
			// leaves the later fields at zero and ReleaseCore frees just what was created.
			_data = CF.CFDataCreate(IntPtr.Zero, pdfBytes, pdfBytes.Length);
			_provider = _data == IntPtr.Zero ? IntPtr.Zero : CG.CGDataProviderCreateWithCFData(_data);
			_document = _provider == IntPtr.Zero ? IntPtr.Zero : CG.CGPDFDocumentCreateWithProvider(_provider);
			if (_document == IntPtr.Zero)
			{
				ReleaseCore();
				throw new RasterizerException(
					"The PDF document could not be opened.", Path ?? string.Empty,
					new Exception("CGPDFDocumentCreateWithProvider returned null."));
			}
		}

		public string? Path { get; }

		public int? PageCount
		{
			get
			{
				lock (_gate)
				{
					ThrowIfDisposed();
					// CoreGraphics numbers pages from 1, so valid page numbers here run from 1 to
					// this count.
					return (int) CG.CGPDFDocumentGetNumberOfPages(_document);
				}
			}
		}

		public Size GetPageSize(int pageNumber)
		{
			lock (_gate)
			{
				var page = GetPage(pageNumber);
				var (w, h) = GetRotatedPointSize(page);
				return new Size((float) w, (float) h);
			}
		}

		public Raster Rasterize(DocumentRasterizerOptions options)
		{
			lock (_gate)
			{
				var page = GetPage(options.PageNumber);
				var (widthPt, heightPt) = GetRotatedPointSize(page);
				if (widthPt <= 0 || heightPt <= 0)
					throw new Exception($"Page {options.PageNumber} reports an empty crop box.");

				// Only the requested height drives the scale; the requested width is ignored and
				// the width follows from the page aspect ratio. For example a 612 by 792 point
				// page at height 1584 gives a scale of 2, a width of 1224 pixels and a stride of
				// 4896 bytes.
				var px = Math.Max(1, options.Resolution.Height);
				var scale = (double) px / heightPt;
				var w = Math.Max(1, (int) Math.Round(widthPt * scale));
				var stride = w * 4;
				var pixels = new byte[stride * px];

				// The pixel buffer is pinned so CoreGraphics can draw straight into it through the
				// bitmap context; the pin is freed only after the context is released.
				var pin = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
				try
				{
					var colorSpace = CG.CGColorSpaceCreateDeviceRGB();
					try
					{
						var bitmapInfo = CG.BitmapInfoBgraPremultiplied;
						var ctx = CG.CGBitmapContextCreate(
							pin.AddrOfPinnedObject(), w, px, 8, stride, colorSpace, bitmapInfo);
						if (ctx == IntPtr.Zero)
							throw new Exception("Failed to create the bitmap context.");

						try
						{
							// The page is drawn over an opaque white fill, so areas the PDF leaves
							// transparent come out white rather than transparent black.
							CG.CGContextSetRGBFillColor(ctx, 1, 1, 1, 1);
							CG.CGContextFillRect(ctx, new CG.CGRect(0, 0, w, px));
							CG.CGContextSetInterpolationQuality(ctx, HighInterpolationQuality);
							CG.CGContextSetShouldAntialias(ctx, options.AntiAliasing);
							// Scaling before concatenating the page transform lets the drawing
							// transform work in points, with this scale then converting points to
							// pixels.
							CG.CGContextScaleCTM(ctx, scale, scale);

							// The transform maps the crop box into a rectangle of the rotated
							// point size, applying the page's own rotation with no extra angle and
							// keeping the aspect ratio.
							var transform = CG.CGPDFPageGetDrawingTransform(
								page, CG.kCGPDFCropBox,
								new CG.CGRect(0, 0, widthPt, heightPt), 0, true);
							CG.CGContextConcatCTM(ctx, transform);
							CG.CGContextDrawPDFPage(ctx, page);

							var size = new SizeI(w, px);

							if (options.AllowRawOutput)
							{
								// The stream wraps the pixel array without copying and exposes its
								// buffer, so ReadAll in the OCR engine can use the array directly;
								// the array stays valid after the pin is freed because it is an
								// ordinary managed array.
								var raw = (Stream) new MemoryStream(pixels, 0, pixels.Length, writable: false, publiclyVisible: true);
								return new Raster
								{
									Resolution = size,
									Encoding = RasterEncoding.Raw,
									PixelFormat = RasterPixelFormat.Bgra8888,
									Stride = stride,
									Stream = raw,
								};
							}

							// For PNG output the context is snapshotted into a CGImage, which is
							// encoded and then released.
							var image = CG.CGBitmapContextCreateImage(ctx);
							if (image == IntPtr.Zero)
								throw new Exception("Failed to snapshot the bitmap context.");

							try
							{
								var png = ImageIO.EncodePng(image);
								return new Raster
								{
									Resolution = size,
									Encoding = RasterEncoding.Png,
									PixelFormat = RasterPixelFormat.Bgra8888,
									Stream = png,
								};
							}
							finally { ImageIO.CGImageRelease(image); }
						}
						finally { CG.CGContextRelease(ctx); }
					}
					finally { CG.CGColorSpaceRelease(colorSpace); }
				}
				finally { pin.Free(); }
			}
		}

		IntPtr GetPage(int pageNumber)
		{
			ThrowIfDisposed();
			var page = CG.CGPDFDocumentGetPage(_document, pageNumber);
			if (page == IntPtr.Zero)
				throw new Exception($"The PDF document has no page {pageNumber}.");
			return page;
		}

		static (double W, double H) GetRotatedPointSize(IntPtr page)
		{
			var crop = CG.CGPDFPageGetBoxRect(page, CG.kCGPDFCropBox);
			var rotation = CG.CGPDFPageGetRotationAngle(page);
			// The angle is normalized into 0 to 359 first, so negative and large angles work: -90
			// becomes 270 and swaps the sides, as does 450, which becomes 90.
			var swap = ((rotation % 360) + 360) % 360 is 90 or 270;
			return swap ? (crop.Height, crop.Width) : (crop.Width, crop.Height);
		}

		void ThrowIfDisposed()
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
		}

		public void Dispose()
		{
			lock (_gate)
			{
				// A second Dispose returns here without touching the handles, and later calls on
				// the session throw ObjectDisposedException through ThrowIfDisposed.
				if (_disposed) return;
				_disposed = true;
				ReleaseCore();
			}
		}

		void ReleaseCore()
		{
			// Handles are released in the reverse order of creation and zeroed, so a repeated call
			// finds nothing left to free.
			if (_document != IntPtr.Zero) { CG.CGPDFDocumentRelease(_document); _document = IntPtr.Zero; }
			if (_provider != IntPtr.Zero) { CG.CGDataProviderRelease(_provider); _provider = IntPtr.Zero; }
			if (_data != IntPtr.Zero) { CF.CFRelease(_data); _data = IntPtr.Zero; }
		}
	}
}
