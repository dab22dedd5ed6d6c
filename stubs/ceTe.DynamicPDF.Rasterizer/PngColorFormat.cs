// Stand-in for ceTe DynamicPDF Rasterizer (not served here): the colour layout of a PNG.
namespace ceTe.DynamicPDF.Rasterizer;

public enum PngColorFormat
{
	/// <summary>Red, green and blue, no alpha.</summary>
	Rgb
}
