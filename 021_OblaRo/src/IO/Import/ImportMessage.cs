using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.IO.Import;

/// <summary>
/// An import status message.
/// </summary>
public class ImportMessage : FileStatus, IImportMessage
{
    /// <summary>
    /// Gets a string representation of the <see cref="ImportMessage"/>.
    /// </summary>
    public override string Summary
        => (Import?.DisplayName ?? "Unknown") + "\t" + Message;

    /// <inheritdoc/>
    public IImport? Import { get; set; }
}
