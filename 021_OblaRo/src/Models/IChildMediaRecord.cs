using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Settings;

namespace OblaRo.Models
{
    /// <summary>
    /// A <see cref="IChildRecord"/> that is also a media model (has an ID which is its barcode, and can be moved into an outline or admitted into a chronology).
    /// </summary>
    public interface IChildMediaRecord : IChildRecord, IMediaRecord
    {
        /// <summary>
        /// The ID that appears as the barcode.
        /// </summary>
        int BarcodeId { get; set; }

        /// <summary>
        /// Gets or sets the source type.
        /// </summary>
        MediaType SourceType { get; set; }

        /// <summary>
        /// Gets or sets the ID of the underlying source record.
        /// </summary>
        string? SourceId { get; set; }

        /// <summary>
        /// The parent record.
        /// </summary>
        IParentMediaRecord? Parent { get; set; }
    }
}
