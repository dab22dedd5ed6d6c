using OblaRo.Media;
using OblaRo.Spatial;

namespace OblaRo.Services.TextRecognition;

/// <summary>
/// Chooses a rasteriser render's dimensions for text recognition.
/// </summary>
/// <remarks>
/// Dimensions come from physical size and a target dpi rather than from any screen concern,
/// capped by a pixel budget.
/// </remarks>
public static class PageRasterizing
{
	/// <summary>
	/// The resolution used when recognising page text for indexing.
	/// </summary>
	public const int IndexingDpi = 300;

	/// <summary>
	/// Lower resolution used for snapping.
	/// </summary>
	public const int SnapDpi = 200;

	/// <summary>
	/// Keeps the oversized dimension within the rasteriser pixel budget.
	/// </summary>
	/// <remarks>
	/// Pages whose longer side would exceed this many pixels at the requested dpi are scaled down
	/// to fit rather than rendered at full resolution.
	/// </remarks>
	public const int MaxPixels = 5200;

	/// <summary>
	/// The pixel height for a page of the given physical size at a target dpi.
	/// </summary>
	public static int PixelHeightFor(float pointWidth, float pointHeight, int dpi)
	{
		// Points are 1/72 inch. An A4 page of 595 x 842 points at 300 dpi gives 2479 x 3508
		// pixels.
		int height = (int)Math.Round(pointHeight / 72f * dpi);
		int longSide = Math.Max((int)Math.Round(pointWidth / 72f * dpi), height);

		// Only the longer side is checked against the budget. The height is then scaled by the
		// same factor, which keeps the aspect ratio. For example, 842 points at 600 dpi gives 7017
		// pixels, which is scaled down to 5200.
		if (longSide > MaxPixels)
		{
			height = (int)Math.Round(height * (MaxPixels / (double)longSide));
		}

		// The result is at least 1, so a zero or tiny page size still yields a height the
		// rasteriser can use.
		return Math.Max(1, height);
	}

	/// <summary>
	/// Rasterises a PDF page with its whole visible extent, at a resolution chosen for recognition.
	/// </summary>
	public static Raster RasterizePage(IPdfRasterizer rasterizer, IPdfRasterizerSession session, int pageNumber, int dpi)
	{
		Size page = session.GetPageSize(pageNumber);
		int height = PixelHeightFor(page.Width, page.Height, dpi);

		DocumentRasterizerOptions options = new(new SizeI(height, height), pageNumber, true)
		{
			AllowRawOutput = true
		};

		return rasterizer.Rasterize(session, options);
	}

	/// <summary>
	/// Decodes an image file for recognition, within the pixel budget.
	/// </summary>
	public static Raster RasterizeImage(IImageRasterizer rasterizer, string path)
	{
		return rasterizer.Rasterize(path, new SizeI(MaxPixels, MaxPixels));
	}
}
