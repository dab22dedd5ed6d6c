namespace OblaRo.IO.Import;

/// <summary>
///     Provides data about the file import.
/// </summary>
public interface IFileImportMessage : IImportMessage, IFileStatus
{
    /// <summary>
    ///     Gets the file import.
    /// </summary>
    IFileImport Import { get; }
}
