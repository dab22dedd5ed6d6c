// Stand-in for ceTe DynamicPDF Rasterizer (not served here): the largest size that keeps the page's
// aspect and fits within the given width and height.
namespace ceTe.DynamicPDF.Rasterizer;

public class MaxImageSize : ImageSize
{
	public MaxImageSize(float width, float height, UnitType unit)
	{
		Width = width;
		Height = height;
		Unit = unit;
	}

	public float Width { get; }

	public float Height { get; }

	public UnitType Unit { get; }

	internal override (int Width, int Height) Fit(float pageWidth, float pageHeight)
	{
		if (pageWidth <= 0 || pageHeight <= 0)
			throw new PdfRasterizerException("The page has no size.");

		var scale = Math.Min(Width / pageWidth, Height / pageHeight);
		return (Math.Max(1, (int)Math.Round(pageWidth * scale)), Math.Max(1, (int)Math.Round(pageHeight * scale)));
	}
}
