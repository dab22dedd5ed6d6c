namespace OblaRo.Data;

/// <summary>
/// The SQLite database of a case.
/// </summary>
public interface ISqliteCaseDatabase : ICaseDatabase, ISqliteDatabase
{
}
