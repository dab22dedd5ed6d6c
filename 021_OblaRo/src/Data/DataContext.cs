/*
 * Central singleton that opens databases and builds record objects for the rest of the
 * application. It chooses a database implementation from the file path and hands it to injected
 * factories. It also keeps per-type field providers and exposes three work operations on a shared
 * work list. Record sources are resolved lazily on first use.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Data;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IDataContext))]
public class DataContext : ContextBase, IDataContext
{
    public ISerializer DataSerializer { get; } =
        new JsonSerializer();

    private readonly ConcurrentDictionary<Type, IDataFieldProvider> _fieldProviders = [];
    private readonly Func<string, DatabaseSettings, IMdbDatabase> _mdbDbFactory;
    private readonly Func<string, DatabaseSettings, ISqliteDatabase> _sqliteDbFactory;
    private readonly Func<string, DatabaseSettings, ISqliteCaseDatabase> _caseDbFactory;
    private readonly Lazy<IRecordSources> _recordSources;
    private readonly ConcurrentDictionary<Type, Func<IDataContext, IRecord>> _factories = [];


    public DataContext(
        Func<string, DatabaseSettings, IMdbDatabase> mdbDbFactory,
        Func<string, DatabaseSettings, ISqliteDatabase> sqliteDbFactory,
        Func<string, DatabaseSettings, ISqliteCaseDatabase> caseDbFactory,
        IWorkList workList,
        Lazy<IRecordSources> recordSources,
        IOblaRoContext oblaRoContext
    ) : base(oblaRoContext)
    {
        // Publishes this instance through a static property, so whichever DataContext was
        // constructed last is the one those extension methods see.
        DataObjectExtensions.DataContext = this;

        _mdbDbFactory = mdbDbFactory;
        _sqliteDbFactory = sqliteDbFactory;
        _caseDbFactory = caseDbFactory;
        _recordSources = recordSources;

        WorkList = workList;
        // The tools and upgrade operations are bound to the constructing thread's dispatcher,
        // while the cache operation is created without one.
        UtilityOp = new WorkOperation("Database tools", TaskDispatcher.CurrentThread, workList);
        UpgradeOp = new WorkOperation("Upgrade database", TaskDispatcher.CurrentThread, workList);
        CacheOp = new WorkOperation("Cache records", workList);
    }


    /// <summary>
    /// Probes the case folder for a database file named oc_dbase and returns the first match in
    /// this order: .sqlite, .mdb, .db, .accdb. The out path is set only when the method returns
    /// true.
    /// </summary>
    public bool TryFindCaseDatabasePath(
        string caseFolderPath,
        [NotNullWhen(true)] out string? caseDbPath)
    {
        var fileName = "oc_dbase";
        var accessPath = Path.Combine(caseFolderPath, fileName + ".accdb");
        var accessLegacyPath = Path.Combine(caseFolderPath, fileName + ".mdb");
        var sqliteLegacyPath = Path.Combine(caseFolderPath, fileName + ".db");
        var sqlitePath = Path.Combine(caseFolderPath, fileName + ".sqlite");
        caseDbPath = null;

        if (FileManager.IsFile(sqlitePath))
        {
            // Sqlite .sqlite is the default. 
            caseDbPath = sqlitePath;
        }
        else if (FileManager.IsFile(accessLegacyPath))
        {
            // Access .mdb is second choice since this is what was always
            // used to have (for better or worse).
            caseDbPath = accessLegacyPath;
        }
        else if (FileManager.IsFile(sqliteLegacyPath))
        {
            // Then Sqlite .db.
            caseDbPath = sqliteLegacyPath;
        }
        else if (FileManager.IsFile(accessPath))
        {
            // Then we have Access .accdb, which is new with v5.
            caseDbPath = accessPath;
        }

        return caseDbPath is not null;
    }


    /// <summary>
    /// Builds a record by reflection from a public constructor that takes an IDataContext and
    /// passes this context to it. Types without such a constructor throw ArgumentException.
    /// </summary>
    public TRecord CreateRecord<TRecord>() where TRecord : class, IRecord
    {
        var type = typeof(TRecord);

        // Looks for a stored factory first; otherwise a factory is built from the reflected
        // constructor.
        if (!_factories.TryGetValue(type, out var factory))
        {
            var ctor = type.GetConstructor([typeof(IDataContext)]) ??
                       throw new ArgumentException($"Cannot create record of type '{type.Name}'.");

            factory = _ => (IRecord)ctor.Invoke([this]);
        }

        var record = factory(this) as TRecord;
        // Guards against the constructed object not being assignable to TRecord.
        Guard.IsNotNull(record);

        return record;
    }


    /// <summary>
    /// One provider is kept per type: the first call's serializing type and fill delegate create
    /// it, and later calls for the same type return that provider and ignore their own arguments.
    /// </summary>
    public IDataFieldProvider GetFields(Type type, DataObjectType serializingType,
        Action<DataFieldList> fillFieldsDelegate)
    {
        return _fieldProviders.GetOrAdd(type, _ => new DataFieldProvider(type, serializingType, fillFieldsDelegate));
    }


    /// <summary>
    /// Null settings are replaced with a fresh default set. Access/Jet paths go to the MDB factory
    /// and SQLite paths to the SQLite factory; any other extension throws ArgumentException.
    /// </summary>
    public virtual IFileDatabase GetDatabase(string dbPath, DatabaseSettings? settings = null)
    {
        if (settings is null)
        {
            settings = new();
            settings.SetDefaults();
        }

        if (FileManager.IsMsJetPath(dbPath))
        {
            return _mdbDbFactory(dbPath, settings);
        }

        if (FileManager.IsSqlitePath(dbPath))
        {
            return _sqliteDbFactory(dbPath, settings);
        }

        throw new ArgumentException("Unknown database type.");
    }


    /// <summary>
    /// Only SQLite paths can open as case databases; a .mdb or .accdb path found by
    /// TryFindCaseDatabasePath throws ArgumentException here.
    /// </summary>
    public virtual ICaseDatabase GetCaseDatabase(string caseDbPath, DatabaseSettings settings)
    {
        return FileManager.IsSqlitePath(caseDbPath) 
            ? _caseDbFactory(caseDbPath, settings) 
            : throw new ArgumentException("Unknown database type.");
    }


    public IRecordSources RecordSources => _recordSources.Value;
    public IWorkList WorkList { get; }
    public WorkOperation CacheOp { get; }
    public WorkOperation UpgradeOp { get; }
    public WorkOperation UtilityOp { get; }
    public IFileManager FileManager => OblaRoContext.FileManager;
    public IAppSettings AppSettings => OblaRoContext.AppSettings;
    public ICaseProvider Case => OblaRoContext.Case;
}
