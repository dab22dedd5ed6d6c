// Stand-in for ceTe DynamicPDF Rasterizer (not served here): the size a page is drawn at.
namespace ceTe.DynamicPDF.Rasterizer;

public abstract class ImageSize
{
	/// <summary>The pixel size of a page of the given size in points.</summary>
	internal abstract (int Width, int Height) Fit(float pageWidth, float pageHeight);
}
