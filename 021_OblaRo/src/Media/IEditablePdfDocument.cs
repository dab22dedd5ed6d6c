using OblaRo.IO;
using System.Threading;

namespace OblaRo.Media;

public interface IEditablePdfDocument
    : IPdfDocument
{
    /// <summary>
    /// Returns the editable page type, where IImageablePdfDocument.GetPage returns an imageable
    /// page.
    /// </summary>
    IEditablePdfPage GetPage(int pageNumber, CancellationToken token = default);
}
