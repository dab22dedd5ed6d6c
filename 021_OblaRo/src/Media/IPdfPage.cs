using OblaRo.IO;
using OblaRo.Spatial;

namespace OblaRo.Media
{
    /// <summary>
    /// Represents page in a PDF document.
    /// </summary>
    public interface IPdfPage : IMediaFile<IImageMedia>, IPage
    {
        /// <summary>
        /// Gets the source dimensions of the page (unscaled and unrotated).
        /// </summary>
        Size GetSourceDimensions();

        /// <summary>
        /// Gets the document that owns the page.
        /// </summary>
        IPdfDocument Document { get; }
    }
}
