namespace OblaRo.IO.Import;

/// <summary>
///     Provides data about the import.
/// </summary>
public interface IImportMessage : IFileStatus
{
    /// <summary>
    ///     Gets the file import.
    /// </summary>
    IImport Import { get; }
}
