// Stand-in for ceTe DynamicPDF Rasterizer (not served here): one page, drawn by PDFtoImage (PDFium)
// on white at the largest size that fits the image size, and encoded as the image format says.
using PDFtoImage;
using PDFtoImage.Exceptions;
using SkiaSharp;

namespace ceTe.DynamicPDF.Rasterizer;

public sealed class PdfRasterizerPage
{
	private readonly PdfRasterizer _rasterizer;
	private readonly int _index;

	internal PdfRasterizerPage(PdfRasterizer rasterizer, int index)
	{
		_rasterizer = rasterizer;
		_index = index;
	}

	/// <summary>The page as an encoded image.</summary>
	public byte[] Draw(ImageFormat format, ImageSize size)
	{
		var pdf = _rasterizer.Pdf;
		var page = pdf.Pages[_index];
		var (width, height) = size.Fit(page.Width, page.Height);

		try
		{
			var options = new RenderOptions
			{
				Width = width,
				Height = height,
				WithAspectRatio = false,
				WithAnnotations = true,
				AntiAliasing = format.AntiAliasing ? PdfAntiAliasing.All : PdfAntiAliasing.None,
				BackgroundColor = SKColors.White
			};

			using var bitmap = Conversion.ToImage(pdf.Bytes, _index, null, options);
			return format.Encode(bitmap);
		}
		catch (PdfException exception)
		{
			throw new PdfRasterizerException($"Page {_index + 1} can't be drawn: {exception.Message}", exception);
		}
	}
}
