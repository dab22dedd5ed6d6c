/*
 * Checks the case database template that CaseDatabaseSchema.EnsureCaseTemplate writes, reading it
 * with plain SQLite connections. CreateTemplate makes the file in a per-test temp folder, Open
 * opens it without pooling, and Query runs a statement with named parameters and collects every
 * row. The tests cover the template's tables and indices, that an existing file is kept, and that
 * page changes feed the search log and the searchable index.
 */
using Microsoft.Data.Sqlite;
using OblaRo.Data;

namespace OblaRo.Tests.Core;

public sealed class CaseDatabaseSchemaTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "OblaRo.Tests." + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Clearing the pools first closes any pooled connection that could still hold a file in
        // the folder.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    private string CreateTemplate()
    {
        var path = Path.Combine(_folder, "Schema", "template.sqlite");
        Assert.True(CaseDatabaseSchema.EnsureCaseTemplate(path));
        return path;
    }

    private static SqliteConnection Open(string path)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Also used for statements: an INSERT, UPDATE or DELETE gives an empty list, which the callers
    /// ignore.
    /// </summary>
    private static List<object[]> Query(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        using var reader = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    [Fact]
    public void TheTemplateIsAValidDatabaseWithATablePerRecordSourceAndTheSearchObjects()
    {
        var path = CreateTemplate();

        Assert.Null(SqliteFile.CheckHeader(path));
        using var connection = Open(path);
        var names = Query(connection, "SELECT name FROM sqlite_master").Select(r => (string)r[0]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var location in Enum.GetValues<RecordSourceLocation>())
            Assert.Contains(location.ToString(), names);
        foreach (var name in CaseDatabaseSchema.SearchIndexObjects)
            Assert.Contains(name, names);
        // The page searches name these indices in INDEXED BY.
        Assert.Contains("idx_L2Media_MediaType_Name", names);
        Assert.Contains("idx_L2Media_MediaType_BatesNumber", names);
        Assert.Empty(Query(connection, "SELECT 1 FROM CaseProperties"));
    }

    [Fact]
    public void AnExistingTemplateIsLeftAlone()
    {
        var path = CreateTemplate();
        // Overwriting the template with plain text shows that an existing file is kept as it is,
        // whatever it holds.
        File.WriteAllText(path, "not a database");

        Assert.False(CaseDatabaseSchema.EnsureCaseTemplate(path));
        Assert.Equal("not a database", File.ReadAllText(path));
    }

    [Fact]
    public void PageChangesAreLoggedInOrderAndTheIndexFindsPagesByPartOfTheirName()
    {
        using var connection = Open(CreateTemplate());
        Query(connection, "INSERT INTO L2Media (Name, BatesNumber, MediaType) VALUES (@name, @bates, 1)", ("@name", "Exhibit Alpha"), ("@bates", "ABC000123"));
        Query(connection, "INSERT INTO L2Media (Name, BatesNumber, MediaType) VALUES (@name, @bates, 1)", ("@name", "Exhibit Beta"), ("@bates", "ABC000124"));
        Query(connection, "UPDATE L2Media SET Name = @name WHERE AutoId = 2", ("@name", "Exhibit Gamma"));
        Query(connection, "DELETE FROM L2Media WHERE AutoId = 1");

        // Tracing the statements: each insert logs Op 1 with its new name; the rename of row 2
        // logs Op 0 with the old name, then Op 1 with the new one; the delete of row 1 logs Op 0
        // with the name it had.
        var log = Query(connection, $"SELECT Op, RowId, Name FROM {CaseDatabaseSchema.SearchLogTable} ORDER BY Seq")
            .Select(r => ((long)r[0], (long)r[1], (string)r[2])).ToList();
        Assert.Equal(
            [(1L, 1L, "Exhibit Alpha"), (1L, 2L, "Exhibit Beta"), (0L, 2L, "Exhibit Beta"), (1L, 2L, "Exhibit Gamma"), (0L, 1L, "Exhibit Alpha")],
            log);

        var table = CaseDatabaseSchema.SearchIndexTable;
        // The full-text rebuild command refills the index from its content, so the searches below
        // see the rows as they now stand.
        Query(connection, $"INSERT INTO {table}({table}) VALUES('rebuild')");
        // Only row 2, now Exhibit Gamma, matches; row 1 was deleted, so Alpha finds nothing, and
        // the Bates number matches on a middle substring.
        Assert.Equal([2L], Query(connection, $"SELECT rowid FROM {table} WHERE Name LIKE @text", ("@text", "%amm%")).Select(r => (long)r[0]));
        Assert.Empty(Query(connection, $"SELECT rowid FROM {table} WHERE Name LIKE @text", ("@text", "%lph%")));
        Assert.Equal([2L], Query(connection, $"SELECT rowid FROM {table} WHERE BatesNumber LIKE @text", ("@text", "%0124%")).Select(r => (long)r[0]));
    }
}
