// Stand-in for ceTe DynamicPDF Rasterizer (not served here): the pages of an input PDF, from index 0.
namespace ceTe.DynamicPDF.Rasterizer;

public sealed class InputPdfPageList
{
	private readonly IReadOnlyList<InputPdfPage> _pages;

	internal InputPdfPageList(IReadOnlyList<InputPdfPage> pages) => _pages = pages;

	public int Count => _pages.Count;

	public InputPdfPage this[int index] => _pages[index];
}
