// Stand-in for ceTe DynamicPDF Rasterizer (not served here): a PDF read into memory from a file or
// a stream, with the size of each page in points, read through PDFtoImage.
using PDFtoImage;
using PDFtoImage.Exceptions;

namespace ceTe.DynamicPDF.Rasterizer;

public sealed class InputPdf : IDisposable
{
	private byte[]? _bytes;

	public InputPdf(string path)
		: this(File.ReadAllBytes(path))
	{
	}

	public InputPdf(Stream stream)
		: this(ReadAll(stream))
	{
	}

	private InputPdf(byte[] bytes)
	{
		_bytes = bytes;
		try
		{
			Pages = new InputPdfPageList(Conversion.GetPageSizes(bytes).Select(s => new InputPdfPage(s.Width, s.Height)).ToList());
		}
		catch (PdfException exception)
		{
			throw new PdfRasterizerException("The PDF can't be read: " + exception.Message, exception);
		}
	}

	public InputPdfPageList Pages { get; }

	internal byte[] Bytes => _bytes ?? throw new ObjectDisposedException(nameof(InputPdf));

	public void Dispose() => _bytes = null;

	private static byte[] ReadAll(Stream stream)
	{
		using var memory = new MemoryStream();
		stream.CopyTo(memory);
		return memory.ToArray();
	}
}
