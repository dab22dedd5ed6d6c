// Stand-in for ceTe DynamicPDF Rasterizer (not served here): draws the pages of an input PDF.
namespace ceTe.DynamicPDF.Rasterizer;

public sealed class PdfRasterizer : IDisposable
{
	private InputPdf? _pdf;

	public PdfRasterizer(InputPdf pdf)
	{
		_pdf = pdf;
		Pages = new PdfRasterizerPageList(this, pdf.Pages.Count);
	}

	public PdfRasterizerPageList Pages { get; }

	/// <summary>The stand-in needs no licence: the key is kept and has no effect.</summary>
	public static void AddLicense(string licenseKey) => LicenseKey = licenseKey;

	internal static string? LicenseKey { get; private set; }

	internal InputPdf Pdf => _pdf ?? throw new ObjectDisposedException(nameof(PdfRasterizer));

	public void Dispose() => _pdf = null;
}
