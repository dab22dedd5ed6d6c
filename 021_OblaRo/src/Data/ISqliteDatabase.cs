namespace OblaRo.Data;

/// <summary>
/// A SQLite database file.
/// </summary>
public interface ISqliteDatabase : IFileDatabase
{
}
