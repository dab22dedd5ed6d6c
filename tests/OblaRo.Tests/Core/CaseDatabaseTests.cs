using System.Data;
using System.Reflection;
using Autofac;
using Microsoft.Data.Sqlite;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Tests.Core;

/// <summary>
/// The case database job behind the licence gate of NewCaseCommand: a case made from the schema,
/// opened, and records written and read through transactions, over the core's own registration.
/// </summary>
public sealed class CaseDatabaseTests : IDisposable
{
    /// <summary>The settings class a shell registers; the core's is abstract.</summary>
    public sealed class ShellAppSettings(ISettingsSerializer serializer, IOblaRoContext context) : AppSettings(serializer, context);

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "OblaRo.Tests." + Guid.NewGuid().ToString("N"));
    private readonly IContainer _container;
    private readonly IDataContext _data;

    public CaseDatabaseTests()
    {
        var builder = new ContainerBuilder();
        builder.Register(new[] { typeof(ServiceRegistration).Assembly }.AsReadOnlyArray());
        // What the shell gives beside the core: files and settings; the rest is not used here.
        builder.RegisterType<FileManager>().As<IFileManager>().SingleInstance();
        builder.RegisterType<ShellAppSettings>().As<IAppSettings>().SingleInstance();
        // Each of these resolves to a factory that throws NotSupportedException with the type's
        // name, so a path that reaches one fails with that name.
        Absent<ICommandManager>(builder);
        Absent<IKeyHookService>(builder);
        Absent<ILogger>(builder);
        Absent<ISystemInfo>(builder);
        Absent<INavigationService>(builder);
        Absent<IMainThreadDispatcher>(builder);
        Absent<ISignatureValidator>(builder);
        Absent<IAppDiagnostics>(builder);
        _container = builder.Build();
        _data = _container.Resolve<IDataContext>();
    }

    /// <summary>
    /// The throw runs only when the service is resolved, so Build and resolving IDataContext still
    /// succeed.
    /// </summary>
    private static void Absent<T>(ContainerBuilder builder) where T : notnull =>
        builder.Register<T>(_ => throw new NotSupportedException(typeof(T).Name));

    public void Dispose()
    {
        _container.Dispose();
        // Pooled connections keep the case files open, and the recursive delete below could fail
        // on a locked file without this.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    /// <summary>The steps NewCaseCommand takes once its licence gate is passed.</summary>
    private string NewCase(string name)
    {
        var template = Path.Combine(_folder, "template.sqlite");
        CaseDatabaseSchema.EnsureCaseTemplate(template);
        var caseFile = Path.Combine(_folder, name, "oc_dbase.sqlite");
        Directory.CreateDirectory(Path.GetDirectoryName(caseFile)!);
        // File.Copy throws if the case file already exists, so each name can be used only once per
        // test.
        File.Copy(template, caseFile);
        var db = Open(caseFile);
        // The copy must report it can be opened before Initialize writes the case into it.
        Assert.True(db.CheckCanOpen().IsOk);
        db.Initialize(_data);
        return caseFile;
    }

    /// <summary>
    /// Each call returns a new database object over the file, so a read through it sees only
    /// committed data.
    /// </summary>
    private ICaseDatabase Open(string caseFile) => _data.GetCaseDatabase(caseFile, _data.AppSettings.Database.Clone(true));

    private void Insert(ICaseDatabase db, params string[] ids)
    {
        // The transaction is committed, so these records outlive it, unlike a transaction disposed
        // without a commit.
        using var t = db.BeginTransaction();
        db.Insert(t, _data.RecordSources.Documents,
            ids.Select(id => (IRecord)new Document(_data) { Id = id, Filename = id + ".pdf" }).ToArray().AsReadOnlyArray());
        db.CommitTransaction(t);
    }

    private IReadOnlyArray<IRecord> Select(ICaseDatabase db, IRecordSource source, IRecordRange range)
    {
        using var t = db.BeginTransaction(DatabaseAccess.ReadOnly);
        return db.Select(t, source, range);
    }

    [Fact]
    public void ANewCaseOpensAtTheSchemaVersionAndKeepsOnlyCommittedRecords()
    {
        var caseFile = NewCase("Alpha");

        var db = Open(caseFile);
        // A case just made from the schema upgrades successfully and stays at the current schema
        // version.
        Assert.True(db.Upgrade(_data, ExecutionStatus.None));
        var props = Assert.IsType<CaseProperties>(Assert.Single(Select(db, _data.RecordSources.CaseProperties, RecordRange.Default)));
        Assert.Equal("Alpha", props.Name);
        Assert.Equal(Constants.CaseDatabaseSchemaVersion, props.Version);

        Insert(db, "ABC-0001");
        // Disposed without CommitTransaction, so ABC-0002 is rolled back and the fresh Open below
        // finds only ABC-0001.
        using (var t = db.BeginTransaction())
            db.Insert(t, _data.RecordSources.Documents, new IRecord[] { new Document(_data) { Id = "ABC-0002" } }.AsReadOnlyArray());

        var read = Select(Open(caseFile), _data.RecordSources.L1Media, RecordRange.Default);
        var document = Assert.IsType<Document>(Assert.Single(read));
        // Ids are stored cleaned of their leading zeros.
        Assert.Equal("ABC-1", document.Id);
        // The filename keeps its zeros even though the id is cleaned to "ABC-1".
        Assert.Equal("ABC-0001.pdf", document.Filename);
        Assert.True(document.PrimaryKey > 0);
        // The barcode filter matches the cleaned id, so "ABC-1" finds the record.
        Assert.Single(Select(db, _data.RecordSources.L1Media, new RecordRange(new L1BarcodeFilter("ABC-1"))));
    }

    [Fact]
    public void RecordsComeBackInTheOrderAndRangeAsked()
    {
        var db = Open(NewCase("Beta"));
        Insert(db, "K", "L", "M", "N");
        var source = _data.RecordSources.L1Media;

        // Newest first, the first one skipped and two taken.
        var range = new RecordRange(null, RecordOrder.ByPrimaryKey(source, isDescending: true), new RangeI(1, 2));
        // Keys follow insertion K, L, M, N; descending gives N, M, L, K, and skipping one and
        // taking two leaves M, L.
        Assert.Equal(["M", "L"], Select(db, source, range).Cast<IL1Media>().Select(d => d.Id));
        // A range of just a count takes the first two in default order: K, L.
        Assert.Equal(["K", "L"], Select(db, source, new RecordRange(2)).Cast<IL1Media>().Select(d => d.Id));
    }

    [Fact]
    public void ADeleteRolledBackLeavesItsRecordsToLaterReads()
    {
        var db = Open(NewCase("Delta"));
        Insert(db, "P", "Q");
        var source = _data.RecordSources.L1Media;
        // Both primary keys are collected for the delete that is then rolled back.
        var keys = Select(db, source, RecordRange.Default).Select(r => r.PrimaryKey).ToArray().AsReadOnlyArray();

        // The transaction ends without a commit, so the delete is rolled back.
        using (var t = db.BeginTransaction())
            db.Delete(t, source, keys);

        Assert.Equal(["P", "Q"], Select(db, source, RecordRange.Default).Cast<IL1Media>().Select(d => d.Id));
    }

    [Fact]
    public void FiltersFindRecordsByOneFlagAndByTextWithABackslash()
    {
        var db = Open(NewCase("Epsilon"));
        using (var t = db.BeginTransaction())
        {
            // H is hidden and file-shared, and S is only file-shared, so the shared flag must not
            // change the hidden test.
            db.Insert(t, _data.RecordSources.Documents, new IRecord[]
            {
                new Document(_data) { Id = "H", Flags = L1Flags.IsHidden | L1Flags.IsFileShared },
                new Document(_data) { Id = "S", Flags = L1Flags.IsFileShared },
            }.AsReadOnlyArray());
            db.Insert(t, _data.RecordSources.Notebooks, new IRecord[]
            {
                new Notebook(_data) { Name = @"Trial\Day_One" },
                new Notebook(_data) { Name = @"Trial\DayXOne" },
            }.AsReadOnlyArray());
            db.CommitTransaction(t);
        }
        var source = _data.RecordSources.L1Media;

        // A hidden record that shares its file is still hidden, read from the case or held in memory.
        Assert.Equal(["S"], Select(db, source, new RecordRange(new L1IsHiddenFilter(false))).Cast<IL1Media>().Select(d => d.Id));
        var hidden = Assert.Single(Select(db, source, new RecordRange(new L1IsHiddenFilter(true))));
        Assert.Equal("H", ((IL1Media)hidden).Id);
        // The in-memory IsMatch agrees with the database filter on the same record.
        Assert.False(new L1IsHiddenFilter(false).IsMatch(hidden));

        // The backslash and the underscore are both taken as written.
        var notebook = Assert.Single(Select(db, _data.RecordSources.Notebooks, new RecordRange(new NotebookNameContainsFilter(@"l\Day_O"))));
        // If the underscore acted as a wildcard, "Trial\DayXOne" would also match and
        // Assert.Single would fail.
        Assert.Equal(@"Trial\Day_One", ((Notebook)notebook).Name);
    }

    [Fact]
    public void ANotebookNameSearchLeavesOutNativeFilesInTheCaseAndInMemoryAlike()
    {
        var db = Open(NewCase("Zeta"));
        using (var t = db.BeginTransaction())
        {
            db.Insert(t, _data.RecordSources.Notebooks, new IRecord[]
            {
                new Notebook(_data) { Name = "Day One" },
                new Notebook(_data) { Name = @"Natives\Day Two.pdf", IsNative = true },
            }.AsReadOnlyArray());
            db.CommitTransaction(t);
        }
        var filter = new NotebookNameContainsFilter("Day");

        // "Natives\Day Two.pdf" contains "Day" but is native, so only "Day One" comes back.
        Assert.Equal(["Day One"], Select(db, _data.RecordSources.Notebooks, new RecordRange(filter)).Cast<Notebook>().Select(n => n.Name));
        // All notebooks are read unfiltered and IsMatch is applied in memory; the result must
        // equal the database query's.
        Assert.Equal(["Day One"], Select(db, _data.RecordSources.Notebooks, RecordRange.Default).Where(filter.IsMatch).Cast<Notebook>().Select(n => n.Name));
    }

    /// <summary>An Access table as its reader gives it, here over a table in memory.</summary>
    public class TableReader : DispatchProxy
    {
        /// <summary>
        /// DispatchProxy.Create builds the proxy itself, so the rows are assigned after creation.
        /// </summary>
        public DataTableReader Rows = null!;

        /// <summary>
        /// Forwards each interface call to the DataTableReader method with the same name and
        /// parameter types; if no such method exists, the call returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            typeof(DataTableReader).GetMethod(method!.Name, method.GetParameters().Select(p => p.ParameterType).ToArray())?.Invoke(Rows, args);
    }

    [Fact]
    public void AnAccessTableCountsAndSelectsOnlyTheRowsItsFilterKeeps()
    {
        var table = new DataTable();
        table.Columns.Add("Index", typeof(double));
        foreach (var index in new[] { 1, 2, 3 })
            table.Rows.Add(index);
        // The factory hands out a proxy over a new DataTableReader on each call, standing in for
        // the Access file.
        var db = new MdbDatabase("Smith.mdb", _data.AppSettings.Database.Clone(true), () =>
        {
            var reader = DispatchProxy.Create<IMdbReader, TableReader>();
            ((TableReader)(object)reader).Rows = table.CreateDataReader();
            return reader;
        }, _data);
        var main = new RecordSource<SanctionTranscriptPageLine>("Main", _data);
        // Of the rows indexed 1, 2 and 3, this filter keeps 1 and 3, so the count is 2 and the
        // selection is [1, 3].
        var filter = new PrimaryKeyInFilter(1, 3);

        Assert.Equal(2, db.Count(null, main, filter, default));
        Assert.Equal([1, 3], db.Select(null, main, new RecordRange(filter), null).Select(r => r.PrimaryKey));
    }

    [Fact]
    public void UpgradingACaseOfTheVersionBeforeBuildsItsSearchIndex()
    {
        var caseFile = NewCase("Gamma");
        // Pooling is off, so the connection lets go of the file when disposed, before the case is
        // opened again.
        using (var connection = new SqliteConnection($"Data Source={caseFile};Pooling=False"))
        {
            connection.Open();
            using var cmd = connection.CreateCommand();
            // Dropping both search tables and setting the version to 1.19 makes the case look one
            // version older.
            cmd.CommandText = $"DROP TABLE {CaseDatabaseSchema.SearchIndexTable}; DROP TABLE {CaseDatabaseSchema.SearchLogTable}; UPDATE CaseProperties SET Version = '1.19'";
            cmd.ExecuteNonQuery();
        }

        var db = Open(caseFile);
        Assert.True(db.Upgrade(_data, ExecutionStatus.None));

        var props = (CaseProperties)Select(db, _data.RecordSources.CaseProperties, RecordRange.Default)[0];
        // After the upgrade, the case reports version 1.20.
        Assert.Equal("1.20", props.Version);
        using var check = new SqliteConnection($"Data Source={caseFile};Pooling=False");
        check.Open();
        using var query = check.CreateCommand();
        query.CommandText = "SELECT name FROM sqlite_master";
        using var reader = query.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
            names.Add(reader.GetString(0));
        // Every search index object must appear in sqlite_master, proving the upgrade rebuilt what
        // was dropped.
        foreach (var name in CaseDatabaseSchema.SearchIndexObjects)
            Assert.Contains(name, names);
    }
}
