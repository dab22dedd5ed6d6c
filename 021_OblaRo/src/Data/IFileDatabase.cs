using OblaRo.IO;

namespace OblaRo.Data;

/// <summary>
/// A database stored in a file.
/// </summary>
public interface IFileDatabase : IDatabase, IFile
{
}
