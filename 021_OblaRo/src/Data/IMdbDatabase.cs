namespace OblaRo.Data;

/// <summary>
/// An Access (.mdb, .accdb) database file, read for imports.
/// </summary>
public interface IMdbDatabase : IFileDatabase
{
}
