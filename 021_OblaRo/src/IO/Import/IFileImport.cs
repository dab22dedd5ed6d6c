namespace OblaRo.IO.Import;

/// <summary>
/// An import that reads one file.
/// </summary>
public interface IFileImport : IImport, IFile
{
}
