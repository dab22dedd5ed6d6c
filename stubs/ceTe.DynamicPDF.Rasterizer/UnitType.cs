// Stand-in for ceTe DynamicPDF Rasterizer (not served here): the unit of an image size.
namespace ceTe.DynamicPDF.Rasterizer;

public enum UnitType
{
	Pixel
}
