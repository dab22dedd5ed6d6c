/*
 * Opens one case from its folder. It checks the folder and its SQLite database, upgrades the
 * database, and reads the case properties and current user. It then resolves the repository and
 * other services from the case scope and starts the repository's transaction queue. Until Open
 * succeeds, the service properties are null and IsOpen is false, so TryHold gives nothing. Holds
 * count references on the case, and with CloseOnLastReferenceRemoved set, releasing the last one
 * closes it.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;
using Resources = OblaRo.Properties.Resources;

namespace OblaRo.Services;

/// <summary>
/// One case, opened from its folder in the case scope that <see cref="CaseProvider"/> begins for it. The case stays
/// usable while references are held on it; closing it stops its repository and ends its scope.
/// </summary>
[ServiceRegistration(CreationPolicy.PerLifetimeScope, typeof(ICaseLifecycleContext), typeof(ICaseContextSource))]
public class CaseContext(string caseFolderPath, ILifetimeScope caseScope, IDataContext dataContext)
    : ReferenceCounter, ICaseLifecycleContext
{
    /// <summary>
    /// Kept after Open so Close can release the database's file handles. It is set as soon as the
    /// database is got, before the health check.
    /// </summary>
    private ICaseDatabase? _database;

    public bool CloseOnLastReferenceRemoved { get; set; }
    public bool IsOpen { get; private set; }

    public IMediaRegistrar MediaRegistrar { get; private set; } = null!;
    public IRepository Repository { get; private set; } = null!;
    public ICasePaths CasePaths { get; private set; } = null!;
    public ICaseActivityLogger ActivityLogger { get; private set; } = null!;
    public CaseProperties CaseProperties { get; private set; } = null!;
    public User User { get; private set; } = null!;
    /// <summary>
    /// Before Open has read the case properties, this falls back to the folder's name.
    /// </summary>
    public string CaseName => CaseProperties?.Name ?? Path.GetFileName(caseFolderPath);

    public async Task Open(IExecutionStatus status)
    {
        if (!Directory.Exists(caseFolderPath))
            throw new CaseFolderNotFoundException();
        var databasePath = Path.Combine(caseFolderPath, Path.ChangeExtension(Resources.Database_FilenameWithoutExtension, ".sqlite"));
        if (!File.Exists(databasePath))
            throw new CaseDatabaseNotFoundException();
        if (!dataContext.FileManager.CanWriteToFolder(caseFolderPath))
            throw new CaseFolderNotWriteableException();

        var db = _database = dataContext.GetCaseDatabase(databasePath, dataContext.AppSettings.Database.Clone(true));
        var health = db.CheckCanOpen();
        if (!health.IsOk)
            throw new CaseNotValidException(string.Join(" ", health.Errors));

        // Upgrading the database and reading the case properties and current user run on the
        // thread pool. They must finish first, because CasePaths and the repository below use
        // CaseProperties and User.
        await Task.Run(() =>
        {
            db.Upgrade(dataContext, status);
            CaseProperties = db.SelectCaseProperties(dataContext.RecordSources)!;
            User = db.SelectCurrentUser(dataContext);
        });

        CasePaths = new CasePaths(caseFolderPath, databasePath, CaseProperties.Settings.FolderPaths);
        Repository = caseScope.Resolve<IRepository>(TypedParameter.From(db), TypedParameter.From(User));
        MediaRegistrar = caseScope.Resolve<IMediaRegistrar>();
        ActivityLogger = caseScope.Resolve<ICaseActivityLogger>();
        // The repository reads the case through holds on it, so the case counts as open from here.
        IsOpen = true;
        try
        {
            await Repository.StartTransactionQueue();
        }
        catch
        {
            // A failed start marks the case as not open again, so TryHold refuses holds and Close
            // returns at once.
            IsOpen = false;
            throw;
        }
    }

    public async Task Close()
    {
        if (!IsOpen)
            return;

        // The flag is cleared before anything is stopped, so no new hold is given while closing
        // and a second Close returns at once. The scope is disposed last, after the parts resolved
        // from it are stopped.
        IsOpen = false;
        await Repository.StopTransactionQueue();
        _database?.ReleaseFileHandles();
        await caseScope.DisposeAsync();
    }

    public bool TryHold([NotNullWhen(true)] out ICaseContext? caseContext)
    {
        // A hold is given only while the case is open and the base counter grants a reference. The
        // Hold wraps that reference and reads every property live from this case.
        caseContext = IsOpen && TryHoldReferenceIfAny(out var held) ? new Hold(this, held) : null;
        return caseContext is not null;
    }

    protected override void OnLastReferenceRemoved()
    {
        base.OnLastReferenceRemoved();
        // Close is started without being awaited, since this override returns void; its faults go
        // to HandleFaulted under LogAspect.Case.
        if (CloseOnLastReferenceRemoved)
            Close().HandleFaulted(LogAspect.Case);
    }

    /// <summary>A reference held on the case, released when disposed.</summary>
    private sealed class Hold(CaseContext owner, IDisposable held) : ICaseContext
    {
        public IMediaRegistrar MediaRegistrar => owner.MediaRegistrar;
        public IRepository Repository => owner.Repository;
        public ICasePaths CasePaths => owner.CasePaths;
        public ICaseActivityLogger ActivityLogger => owner.ActivityLogger;
        public CaseProperties CaseProperties => owner.CaseProperties;
        public User User => owner.User;
        public string CaseName => owner.CaseName;
        public bool IsOpen => owner.IsOpen;
        public void Dispose() => held.Dispose();
    }
}
