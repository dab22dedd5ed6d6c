using OblaRo.Data;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// Repairs what can be repaired in a damaged case database: a copy of the file is kept first, then
/// the integrity is checked, every index and the search index are rebuilt, and a full check says
/// whether the database is healthy again.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IDatabaseFirstAidViewModel))]
public class DatabaseFirstAidViewModel : DatabaseToolViewModelBase, IDatabaseFirstAidViewModel
{
    private float _stepOffset;

    public DatabaseFirstAidViewModel(IDataContext dataContext, IViewModelContext viewModelContext)
        : base(dataContext, viewModelContext)
    {
        DisplayName = "Database First Aid";
    }

    /// <summary>
    /// Runs the repair on the chosen database. Returns whether the database is healthy afterwards.
    /// A second call while one runs returns false at once.
    /// </summary>
    public async Task<bool> RunFirstAid()
    {
        lock (SyncLock)
        {
            if (IsWorking) { return false; }
            IsWorking = true;
        }

        try
        {
            ResetStatus();
            AddMessageToLog("Running Database First Aid...");
            Status = "Start";

            var db = GetCaseDatabase();

            // The copy is taken before anything is written, so the original file can be restored
            // if the repair makes things worse.
            Status = "Saving a copy of the database";
            db.ReleaseFileHandles();
            var folder = Path.GetDirectoryName(db.Path)!;
            var copyPath = OblaRoContext.FileManager.GetFirstAvailableFilePath(Path.Combine(folder,
                Path.GetFileNameWithoutExtension(db.Path) + "_before_first_aid" + Path.GetExtension(db.Path)));
            await Task.Run(() => File.Copy(db.Path, copyPath));
            AddMessageToLog($"A copy of the database was saved as '{Path.GetFileName(copyPath)}'.");

            var health = await DoWithDatabase(db, (d, s) => Step(0f, s, () => d.CheckHealth(DatabaseHealthCheckLevel.IntegrityCheck, false, s)));
            AddMessageToLog(health.IsOk ? "No damage was found in the database structure." : "Damage was found in the database structure.");

            await DoWithDatabase(db, (d, s) => Step(0.25f, s, () =>
            {
                Status = "Rebuilding database index";
                using (HoldCaseExclusively(d, s))
                {
                    d.RecreateIndices(Enum.GetValues<RecordSourceLocation>().AsReadOnlyArray(), s);
                }

                return true;
            }));

            await DoWithDatabase(db, (d, s) => Step(0.5f, s, () =>
            {
                Status = "Rebuilding search index";
                using (HoldCaseExclusively(d, s))
                {
                    d.EnsureSearchIndex(true, s);
                }

                return true;
            }));

            health = await DoWithDatabase(db, (d, s) => Step(0.75f, s, () =>
            {
                Status = "Checking database";
                return d.CheckHealth(DatabaseHealthCheckLevel.RecordCounts, false, s);
            }));

            PercentComplete = 1f;
            if (health.IsOk)
            {
                Status = "Database is healthy.";
                AddMessageToLog("Database is healthy.");
                return true;
            }

            Status = "Database is still damaged.";
            AddMessageToLog("Database is still damaged. Restore it from a recent backup if possible.");
            return false;
        }
        catch (OperationCanceledException)
        {
            Status = "Idle";
            AddMessageToLog("The process was cancelled.");
            PercentComplete = 1f;
            return false;
        }
        catch (InvalidOperationException)
        {
            Status = "Unable to load the database. Be sure the path is set to a valid case database file.";
            AddMessageToLog("Unable to load the database.");
            return false;
        }
        catch (DatabaseException ex)
        {
            Status = "Unable to load the database. Be sure the path is set to a valid case database file.";
            AddMessageToLog(ex.Message);
            return false;
        }
        catch (IOException ex)
        {
            Status = "Unable to copy the database.";
            AddMessageToLog(ex.Message);
            return false;
        }
        finally
        {
            lock (SyncLock)
            {
                IsWorking = false;
            }
        }
    }

    /// <summary>
    /// Runs one of the four steps, each filling a quarter of the progress bar from its offset.
    /// </summary>
    private TResult Step<TResult>(float offset, IExecutionStatus status, Func<TResult> step)
    {
        _stepOffset = offset;
        status.Progress += HandleProgress;
        try
        {
            return step();
        }
        finally
        {
            status.Progress -= HandleProgress;
        }
    }

    private void HandleProgress(object? sender, EventArgs e)
    {
        var status = (IExecutionStatus)sender!;
        if (status.CancellationToken.IsCancellationRequested) { return; }

        if (status.Message != LastMessage && !string.IsNullOrWhiteSpace(status.Message))
        {
            AddMessageToLog(status.Message);
        }

        // For example, the search index step at 50% gives 0.5 + 0.5 / 4 = 0.625.
        PercentComplete = _stepOffset + status.PercentComplete / 4f;
    }
}
