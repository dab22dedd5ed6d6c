using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Settings;
using OblaRo.Spatial;
using System.Threading.Tasks;

namespace OblaRo.Media
{
    /// <summary>
    /// Something that can be stamped with graphics — e.g., an image or PDF.
    /// </summary>
    public interface IStampableFile : IMediaFile<IImageMedia>
    {
        /// <summary>
        /// Gets the dimensions of the image — for PDFs this is the size at which the image content is auto-scaled such that one pixel is equal to one typographic point (1/72 of an inch).
        /// </summary>
        Size GetDimensions();

        /// <summary>
        /// Adds a stamp to the media.
        /// </summary>
        /// <param name="cd">The canvas drawing to render.</param>
        /// <param name="name">The name of the stamp — any existing stamps with that name are first removed.</param>
        /// <param name="removePdfAnnotations">PDFs may have pre-existing annotations, e.g., from a court, and when this parameter is <c>true</c> those annotations are permanently removed (otherwise they are left as-is).</param>
        /// <param name="settings">An optional <see cref="ExhibitStickerSettings"/> object to attach to the stamp, which may be used to facilitate rebuilding it at a later point in time.</param>
        Task AddStamp(CanvasDrawing cd, string name, bool removePdfAnnotations = false, ExhibitStickerSettings settings = null);

        /// <summary>
        /// Gets the <see cref="ExhibitStickerSettings"/> associated with the stamp <paramref name="name"/>, or <c>null</c> if not found.
        /// </summary>
        ExhibitStickerSettings GetStampSettings(string name);

        /// <summary>
        /// Indicates whether the media has a stamp <paramref name="name"/>.
        /// </summary>
        bool HasStamp(string name);

        /// <summary>
        /// Removes all stamps with the name <paramref name="name"/>.
        /// </summary>
        /// <param name="removePdfAnnotations">PDFs may have pre-existing annotations, e.g., from a court, and when this parameter is <c>true</c> those annotations are permanently removed (otherwise they are left as-is).</param>
        Task RemoveStamps(string name, bool removePdfAnnotations = false);
    }
}
