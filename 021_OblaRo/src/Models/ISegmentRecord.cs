using OblaRo.Data;
using OblaRo.Graphics.Media;
using OblaRo.IO;
using OblaRo.Media;

namespace OblaRo.Models
{
    /// <summary>
    /// Describes an OblaRo segment record in the repository.  This record persist the segment hierarchy
    /// (not shaped/mock segments).
    /// </summary>
    public interface ISegmentRecord : IL2MediaWithFile, IChildMediaRecord, IAnnotateableRecord, IMediaSourceRecord, IHasLimit
    {
        /// <summary>
        /// Gets or sets the file name of the asset.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The file name may be set for an image or audiovisual file record. This file name is oftern
        /// a derived file from the original file, such as a clipped region or scaled frame sequence.
        /// </para>
        /// </remarks>
        new string Filename { get; set; }
    }
}
