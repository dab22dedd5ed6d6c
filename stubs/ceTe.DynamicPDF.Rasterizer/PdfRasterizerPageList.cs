// Stand-in for ceTe DynamicPDF Rasterizer (not served here): the drawable pages, from index 0.
namespace ceTe.DynamicPDF.Rasterizer;

public sealed class PdfRasterizerPageList
{
	private readonly PdfRasterizer _rasterizer;

	internal PdfRasterizerPageList(PdfRasterizer rasterizer, int count)
	{
		_rasterizer = rasterizer;
		Count = count;
	}

	public int Count { get; }

	public PdfRasterizerPage this[int index] =>
		index >= 0 && index < Count ? new PdfRasterizerPage(_rasterizer, index) : throw new ArgumentOutOfRangeException(nameof(index));
}
