using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// An open PDF document, kept open so several pages rasterize without reopening it.
/// </summary>
public interface IPdfRasterizerSession : IDisposable
{
    /// <summary>The number of pages, or null when it cannot be read.</summary>
    int? PageCount { get; }

    /// <summary>The size of a page (1-based) in points.</summary>
    Size GetPageSize(int pageNumber);
}
