using System.Data;
using Microsoft.Data.Sqlite;

namespace OblaRo.Data;

/// <summary>
/// The case database schema at <see cref="Constants.CaseDatabaseSchemaVersion"/>: a table per
/// <see cref="RecordSourceLocation"/> with the columns its records write (FillSerializableFields),
/// their indices, and the page search index. A new case is a copy of the case template
/// (IAppPaths.CaseTemplateFile), which is made from this schema when the installation has none.
/// </summary>
public static class CaseDatabaseSchema
{
    #region Names

    /// <summary>The page search index (FTS5).</summary>
    public const string SearchIndexTable = "L2PageSearch";

    /// <summary>The log of page changes waiting to be taken into the index.</summary>
    public const string SearchLogTable = "L2SearchLog";

    /// <summary>The index of earlier versions, which triggers wrote directly.</summary>
    public const string LegacySearchIndexTable = "L2Search";

    /// <summary>The Op of a logged change that removes a page from the index.</summary>
    public const int SearchLogRemove = 0;

    /// <summary>The Op of a logged change that adds a page to the index.</summary>
    public const int SearchLogAdd = 1;

    /// <summary>The page size of a new case database.</summary>
    public const int PageSize = 4096;

    private const string SearchLogInsertTrigger = "L2Media_SearchLog_Insert";
    private const string SearchLogDeleteTrigger = "L2Media_SearchLog_Delete";
    private const string SearchLogUpdateTrigger = "L2Media_SearchLog_Update";

    /// <summary>
    /// The FTS5 block size for a database page size: SQLite's page overhead is left out of small
    /// pages.
    /// </summary>
    public static int GetSearchIndexBlockSize(int pageSize) => pageSize switch
    {
        < 4096 => pageSize - 124,
        _ => 4050
    };

    #endregion

    #region Tables

    /// <summary>
    /// The columns every case record table starts with (CaseRecord: key, name and stamps).
    /// </summary>
    private const string CaseRecordColumns =
        "AutoId INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, CreatedBy INTEGER, CreatedOn DATETIME, ModifiedBy INTEGER, ModifiedOn DATETIME";

    /// <summary>
    /// The columns of the media levels 2 to 4 (ChildMediaRecord). SourceId is text: "3.17" is a
    /// path of keys, not a number.
    /// </summary>
    private const string ChildMediaColumns =
        "DisplayOrder INTEGER, Children INTEGER DEFAULT(0), MediaType INTEGER, Flags INTEGER DEFAULT(0), Filename TEXT, BarcodeId INTEGER, SourceId TEXT, SourceType INTEGER, Options TEXT";

    /// <summary>
    /// The CREATE TABLE statement of each table. Dates are ISO 8601 text, serialized values
    /// (Options, Settings, Details, Color) are text.
    /// </summary>
    public static IReadOnlyDictionary<RecordSourceLocation, string> TableDdl { get; } = new Dictionary<RecordSourceLocation, string>
    {
        [RecordSourceLocation.L1Media] = $"CREATE TABLE IF NOT EXISTS L1Media ({CaseRecordColumns}, Children INTEGER DEFAULT(0), ID TEXT, MediaType INTEGER, Filename TEXT, RelativePath TEXT, RegisteredFrom TEXT, AdmittedOn DATETIME, Flags INTEGER DEFAULT(0), Options TEXT)",
        [RecordSourceLocation.L2Media] = $"CREATE TABLE IF NOT EXISTS L2Media ({CaseRecordColumns}, {ChildMediaColumns}, L1Id INTEGER, RelativePath TEXT, WaitSeconds REAL, BatesNumber TEXT, AdmittedOn DATETIME)",
        [RecordSourceLocation.L3Media] = $"CREATE TABLE IF NOT EXISTS L3Media ({CaseRecordColumns}, {ChildMediaColumns}, L2Id INTEGER, SplitScreenId INTEGER)",
        [RecordSourceLocation.L4Media] = $"CREATE TABLE IF NOT EXISTS L4Media ({CaseRecordColumns}, {ChildMediaColumns}, L3Id INTEGER, Start REAL, PGLN INTEGER)",
        [RecordSourceLocation.Limits] = "CREATE TABLE IF NOT EXISTS Limits (AutoId INTEGER PRIMARY KEY AUTOINCREMENT, Flags INTEGER DEFAULT(0), L2Id INTEGER, L3Id INTEGER, Start REAL, Stop REAL, FirstPGLN INTEGER, LastPGLN INTEGER, HighlighterId INTEGER, XMLId INTEGER, MaxLineTime REAL)",
        [RecordSourceLocation.Notebooks] = $"CREATE TABLE IF NOT EXISTS Notebooks ({CaseRecordColumns}, DisplayOrder INTEGER, Children INTEGER DEFAULT(0), ParentId INTEGER, Flags INTEGER DEFAULT(0), Options TEXT)",
        [RecordSourceLocation.Transcripts] = "CREATE TABLE IF NOT EXISTS Transcripts (AutoId INTEGER PRIMARY KEY AUTOINCREMENT, L1Id INTEGER, Filename TEXT, Deponent TEXT, DepositionDate DATETIME, FirstPgLn INTEGER, LastPgLn INTEGER, LinesPerPage INTEGER)",
        [RecordSourceLocation.Highlighters] = "CREATE TABLE IF NOT EXISTS Highlighters (AutoId INTEGER PRIMARY KEY AUTOINCREMENT, Id INTEGER, CreatedBy INTEGER, CreatedOn DATETIME, ModifiedBy INTEGER, ModifiedOn DATETIME, Color TEXT, DisplayOrder INTEGER DEFAULT(0), GroupId INTEGER, Description TEXT)",
        [RecordSourceLocation.CaseProperties] = "CREATE TABLE IF NOT EXISTS CaseProperties (AutoId INTEGER PRIMARY KEY AUTOINCREMENT, Version TEXT, Id TEXT, Name TEXT, BriefName TEXT, CreatedBy INTEGER, CreatedOn DATETIME, Settings TEXT)",
        [RecordSourceLocation.Users] = "CREATE TABLE IF NOT EXISTS Users (AutoId INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Machine TEXT, LastTime DATETIME)",
        [RecordSourceLocation.Changes] = "CREATE TABLE IF NOT EXISTS Changes (AutoId INTEGER PRIMARY KEY AUTOINCREMENT, Source INTEGER, Operation INTEGER, BeginId INTEGER, EndId INTEGER, ParentId INTEGER, ChangedBy INTEGER, ChangedOn DATETIME)",
        [RecordSourceLocation.Activity] = "CREATE TABLE IF NOT EXISTS Activity (AutoId INTEGER PRIMARY KEY AUTOINCREMENT, ActivityBy INTEGER, ActivityOn DATETIME, ActivityCode INTEGER, Details TEXT)",
    };

    /// <summary>
    /// The indices of each table, by name. The page searches name idx_L2Media_MediaType_Name and
    /// idx_L2Media_MediaType_BatesNumber in INDEXED BY, so those two must exist.
    /// </summary>
    public static IReadOnlyDictionary<RecordSourceLocation, IReadOnlyList<(string Name, string Definition)>> IndexDdl { get; } =
        new Dictionary<RecordSourceLocation, IReadOnlyList<(string, string)>>
        {
            [RecordSourceLocation.L1Media] = [("idx_L1Media_MediaType", "L1Media (MediaType)"), ("idx_L1Media_ID", "L1Media (ID COLLATE NOCASE)")],
            [RecordSourceLocation.L2Media] =
            [
                ("idx_L2Media_L1Id", "L2Media (L1Id, DisplayOrder)"),
                ("idx_L2Media_MediaType_Name", "L2Media (MediaType, Name COLLATE NOCASE)"),
                ("idx_L2Media_MediaType_BatesNumber", "L2Media (MediaType, BatesNumber COLLATE NOCASE)"),
            ],
            [RecordSourceLocation.L3Media] = [("idx_L3Media_L2Id", "L3Media (L2Id, DisplayOrder)")],
            [RecordSourceLocation.L4Media] = [("idx_L4Media_L3Id", "L4Media (L3Id, DisplayOrder)")],
            [RecordSourceLocation.Limits] = [("idx_Limits_L2Id", "Limits (L2Id)"), ("idx_Limits_L3Id", "Limits (L3Id)"), ("idx_Limits_HighlighterId", "Limits (HighlighterId)")],
            [RecordSourceLocation.Notebooks] = [("idx_Notebooks_ParentId", "Notebooks (ParentId, DisplayOrder)")],
            [RecordSourceLocation.Transcripts] = [("idx_Transcripts_L1Id", "Transcripts (L1Id)")],
            [RecordSourceLocation.Changes] = [("idx_Changes_ChangedOn", "Changes (ChangedOn)")],
            [RecordSourceLocation.Activity] = [("idx_Activity_ActivityOn", "Activity (ActivityOn)")],
        };

    #endregion

    #region Search index

    /// <summary>
    /// The objects the page search needs: the index, the log of changes waiting to be taken in,
    /// and the triggers on L2Media that fill the log.
    /// </summary>
    public static IReadOnlyList<string> SearchIndexObjects { get; } =
        [SearchIndexTable, SearchLogTable, SearchLogInsertTrigger, SearchLogDeleteTrigger, SearchLogUpdateTrigger];

    /// <summary>
    /// The triggers of the former index (<see cref="LegacySearchIndexTable"/>), which wrote into
    /// the index directly on every change of a page.
    /// </summary>
    public static IReadOnlyList<string> LegacySearchTriggers { get; } = ["L2Search_Insert", "L2Search_Delete", "L2Search_Update"];

    /// <summary>
    /// Creates the missing search objects. The index is an FTS5 table over L2Media's Name and
    /// BatesNumber whose trigram tokenizer serves LIKE '%text%' of 3 characters or more. Changes
    /// are logged (Op 1 adds, Op 0 removes, with the values the index holds) and taken in when a
    /// write transaction commits.
    /// </summary>
    public static IReadOnlyList<string> SearchIndexDdl { get; } =
    [
        $"CREATE TABLE IF NOT EXISTS {SearchLogTable} (Seq INTEGER PRIMARY KEY AUTOINCREMENT, Op INTEGER NOT NULL, RowId INTEGER NOT NULL, Name TEXT, BatesNumber TEXT)",
        $"CREATE VIRTUAL TABLE IF NOT EXISTS {SearchIndexTable} USING fts5(Name, BatesNumber, content='L2Media', content_rowid='AutoId', tokenize='trigram')",
        $"""
         CREATE TRIGGER IF NOT EXISTS {SearchLogInsertTrigger} AFTER INSERT ON L2Media BEGIN
           INSERT INTO {SearchLogTable} (Op, RowId, Name, BatesNumber) VALUES ({SearchLogAdd}, new.AutoId, new.Name, new.BatesNumber);
         END
         """,
        $"""
         CREATE TRIGGER IF NOT EXISTS {SearchLogDeleteTrigger} AFTER DELETE ON L2Media BEGIN
           INSERT INTO {SearchLogTable} (Op, RowId, Name, BatesNumber) VALUES ({SearchLogRemove}, old.AutoId, old.Name, old.BatesNumber);
         END
         """,
        $"""
         CREATE TRIGGER IF NOT EXISTS {SearchLogUpdateTrigger} AFTER UPDATE OF Name, BatesNumber ON L2Media BEGIN
           INSERT INTO {SearchLogTable} (Op, RowId, Name, BatesNumber) VALUES ({SearchLogRemove}, old.AutoId, old.Name, old.BatesNumber);
           INSERT INTO {SearchLogTable} (Op, RowId, Name, BatesNumber) VALUES ({SearchLogAdd}, new.AutoId, new.Name, new.BatesNumber);
         END
         """,
    ];

    #endregion

    #region Building

    /// <summary>
    /// Creates a table with its indices, for a table added by an upgrade (Changes, Activity).
    /// </summary>
    public static void CreateTable(IDbCommand cmd, RecordSourceLocation location)
    {
        Execute(cmd, TableDdl[location]);
        CreateIndices(cmd, location, recreate: false);
    }

    /// <summary>
    /// Creates the indices of a table; with <paramref name="recreate"/> drops them first, e.g.
    /// after its columns were renamed.
    /// </summary>
    public static void CreateIndices(IDbCommand cmd, RecordSourceLocation location, bool recreate)
    {
        if (!IndexDdl.TryGetValue(location, out var indices))
            return;

        foreach (var (name, definition) in indices)
        {
            if (recreate)
                Execute(cmd, $"DROP INDEX IF EXISTS {name}");
            Execute(cmd, $"CREATE INDEX IF NOT EXISTS {name} ON {definition}");
        }
    }

    /// <summary>
    /// Writes an empty case database at <paramref name="path"/> (replacing any file there): every
    /// table, index and the search index. It holds no rows; CaseDatabaseExtensions.Initialize adds
    /// the case properties (with the schema version), the user and the highlighters once a copy
    /// is made.
    /// </summary>
    public static void CreateCaseTemplate(string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        // Built beside the target and moved in whole, so a failure never leaves half a template.
        var temporary = Path.Combine(folder, Path.GetFileName(path) + ".building");
        File.Delete(temporary);
        try
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = temporary, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false };
            using (var connection = new SqliteConnection(builder.ToString()))
            {
                connection.Open();
                using var cmd = connection.CreateCommand();
                // The page size is fixed before the first table; the index block size follows it.
                Execute(cmd, $"PRAGMA page_size = {PageSize}");
                Execute(cmd, "PRAGMA journal_mode = DELETE");
                using (var transaction = connection.BeginTransaction())
                {
                    cmd.Transaction = transaction;
                    foreach (var location in Enum.GetValues<RecordSourceLocation>())
                        CreateTable(cmd, location);

                    foreach (var sql in SearchIndexDdl)
                        Execute(cmd, sql);

                    Execute(cmd, $"INSERT INTO {SearchIndexTable}({SearchIndexTable}, rank) VALUES('pgsz', {GetSearchIndexBlockSize(PageSize)})");
                    transaction.Commit();
                }

                cmd.Transaction = null;
                Execute(cmd, "VACUUM");
            }

            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Makes the case template at <paramref name="path"/> when there is no file there; returns
    /// whether it was made. An existing file is left alone, even a damaged one, so that the
    /// checks of a new case report it.
    /// </summary>
    public static bool EnsureCaseTemplate(string path)
    {
        if (File.Exists(path))
            return false;

        CreateCaseTemplate(path);
        return true;
    }

    private static void Execute(IDbCommand cmd, string sql)
    {
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    #endregion
}
