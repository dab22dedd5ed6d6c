using OblaRo.IO;
using System.Threading;

namespace OblaRo.Media;

/// <remarks>A new document is made for each request, so its user disposes of it.</remarks>
public interface IEditablePdfDocument
    : IPdfDocument, IDisposable
{
    /// <summary>
    /// Returns the editable page type, where IImageablePdfDocument.GetPage returns an imageable
    /// page.
    /// </summary>
    IEditablePdfPage GetPage(int pageNumber, CancellationToken token = default);
}
