using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Settings;

namespace OblaRo.Models
{
    /// <summary>
    /// While the interface does not require the member in question, implementations
    /// will implement <c>GetChildType()</c> to return <c>typeof(IL2Media)</c>.
    /// </summary>
    public interface IL1MediaWithFile : IL1Media, IMediaRecordWithFile
    {
        bool IsFileShared { get; set; }

        /// <summary>
        /// Redeclared with new, so callers using this interface get this member instead of
        /// IL1Media.Filename.
        /// </summary>
        new string? Filename { get; set; }
    }
}
