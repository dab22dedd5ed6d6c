using System.Linq;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.IO.Import;

/// <summary>
///     Exposes the results of an import.
/// </summary>
public interface IMediaImportResult
{
    /// <summary>
    ///     Gets all the imported media. The count may be zero.
    /// </summary>
    IReadOnlyArray<IMediaRecord> ImportedMedia { get; }
        
    /// <summary>
    ///     Gets the database keys for the imported media. These keys
    ///     are used by the audiovisual materials imported from a
    ///     case archive. The keys differ from the ID assigned to
    ///     the media model, which is associated with imported 
    ///     designation and symbol models.
    /// </summary>
    IReadOnlyArray<MediaDatabaseKey> ImportedMediaKeys { get; }

    /// <summary>
    ///     Determines whether there is anything of interest in
    ///     the import.
    /// </summary>
    /// <value>
    ///     <c>true</c> if it is empty; otherwise, <c>false</c>.
    /// </value>
    bool IsEmpty { get; }
}
