// Stand-in for ceTe DynamicPDF Rasterizer (not served here): how a drawn page is encoded.
using SkiaSharp;

namespace ceTe.DynamicPDF.Rasterizer;

public abstract class ImageFormat
{
	public bool AntiAliasing { get; set; } = true;

	internal abstract byte[] Encode(SKBitmap bitmap);
}
