// Stand-in for ceTe DynamicPDF Rasterizer (not served here): the size of one page, in points.
namespace ceTe.DynamicPDF.Rasterizer;

public sealed class InputPdfPage
{
	internal InputPdfPage(float width, float height)
	{
		Width = width;
		Height = height;
	}

	public float Width { get; }

	public float Height { get; }
}
