namespace OblaRo.Media;

/// <summary>
/// A PDF page opened to be turned into an image for review, preview or print.
/// </summary>
public interface IImageablePdfPage : IImageableFile, IPdfPage
{
}
