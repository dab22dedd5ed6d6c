namespace OblaRo.Media;

/// <summary>
/// Used to identify documents as primarily intended for
/// converting to image for review (or stamping and editing).
/// </summary>
public interface IImageablePdfDocument
    : IPdfDocument
{
    /// <summary>
    /// Returns the imageable page type, where IEditablePdfDocument.GetPage returns an editable
    /// page.
    /// </summary>
    IImageablePdfPage GetPage(int pageNumber, CancellationToken token = default);
}
