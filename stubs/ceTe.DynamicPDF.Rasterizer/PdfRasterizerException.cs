// Stand-in for ceTe DynamicPDF Rasterizer (not served here): thrown when a PDF can't be read or drawn.
namespace ceTe.DynamicPDF.Rasterizer;

public class PdfRasterizerException : Exception
{
	public PdfRasterizerException(string message, Exception? innerException = null)
		: base(message, innerException)
	{
	}
}
