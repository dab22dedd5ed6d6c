// Stand-in for ceTe DynamicPDF Rasterizer (not served here): PNG output.
using SkiaSharp;

namespace ceTe.DynamicPDF.Rasterizer;

public class PngImageFormat : ImageFormat
{
	public PngImageFormat(PngColorFormat colorFormat) => ColorFormat = colorFormat;

	public PngColorFormat ColorFormat { get; }

	internal override byte[] Encode(SKBitmap bitmap)
	{
		// An opaque bitmap encodes without an alpha channel.
		using var opaque = new SKBitmap(new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Rgb888x, SKAlphaType.Opaque));
		using (var canvas = new SKCanvas(opaque))
		{
			canvas.Clear(SKColors.White);
			canvas.DrawBitmap(bitmap, 0, 0);
		}

		using var data = opaque.Encode(SKEncodedImageFormat.Png, 100);
		return data.ToArray();
	}
}
