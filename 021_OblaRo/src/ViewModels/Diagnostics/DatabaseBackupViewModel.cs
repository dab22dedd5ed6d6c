/*
 * Manages backup copies of the open case's database that sit in the case folder next to it:
 * listing them, creating new ones, checking their health, deleting them and swapping one in as the
 * live database. Every public operation first takes a hold on the current case with TryHold and
 * works inside that scope. CreateBackup, RestoreSelectedBackup and CheckBackups share the
 * IsWorking flag under SyncLock, so only one of them runs at a time. File moves and copies go
 * through RunReleasingFileHandles, which releases the database handles before each attempt and
 * retries on IOException. LoadBackups rebuilds the Backups list and returns the opened databases
 * that the health scan then checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Humanizer;
using OblaRo;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// Lists, creates, verifies, deletes and restores backups of the current case database.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IDatabaseBackupViewModel))]
public sealed class DatabaseBackupViewModel : DatabaseToolViewModelBase, IDatabaseBackupViewModel
{
    /// <summary>
    /// Factory for the text prompt; CreateBackup calls it each time, so every backup prompt starts
    /// from a new dialog.
    /// </summary>
    private readonly Func<ITextPromptDialogViewModel> _textPromptModel;

    /// <summary>
    /// Token of the scan that is running, kept so OnViewDisappeared can cancel it; null when no
    /// scan is running.
    /// </summary>
    private ExecutionToken? _scanBackupsToken;

    private FileDatabaseInfo? _selectedBackup;

    private bool _isCheckingBackups;

    /// <summary>
    /// Work operation that issues the scan tokens. CancelCheck cancels every token it has issued.
    /// </summary>
    private WorkOperation CheckBackupsOp { get; }

    public ObservableList<FileDatabaseInfo> Backups { get; } = new();

    public FileDatabaseInfo? SelectedBackup
    {
        get => _selectedBackup;
        set
        {
            // Selection also drives HasSelectedBackup and CanRestoreSelectedBackup, so both are
            // raised whenever the value actually changes.
            if (Notifier.SetProperty(ref _selectedBackup, value))
            {
                OnPropertyChanged(nameof(HasSelectedBackup));
                OnPropertyChanged(nameof(CanRestoreSelectedBackup));
                OnPropertyChanged(nameof(SelectedBackup));
            }
        }
    }

    public bool IsCheckingBackups
    {
        get => _isCheckingBackups;
        // Set to true only while CheckBackupsInternal is running; its finally block resets it.
        private set
        {
            if (Notifier.SetProperty(ref _isCheckingBackups, value))
            {
                OnPropertyChanged(nameof(IsCheckingBackups));
            }
        }
    }

    public bool HasSelectedBackup => SelectedBackup is not null;

    /// <summary>
    /// False only when a health result exists and reports a problem. No selection, or a backup that
    /// has not been checked (Health null), yields true.
    /// </summary>
    public bool CanRestoreSelectedBackup => SelectedBackup switch
    {
        { Health: { IsOk: false } } => false,
        _ => true
    };

    /// <summary>
    /// Configures services and UI metadata used by the Backup & Restore tool.
    /// </summary>
    public DatabaseBackupViewModel(
        IDataContext dataContext,
        IWorkList workList,
        Func<ITextPromptDialogViewModel> textPromptModel,
        IViewModelContext viewModelContext)
        : base(dataContext, viewModelContext)
    {
        DisplayName = "Backup & Restore";
        _textPromptModel = textPromptModel;

        // Scan progress is registered with the shared work list under this title.
        CheckBackupsOp = new("Load database backups", workList);
        this.SetViewSynchronizationEnabled(Backups);
    }

    /// <summary>
    /// Deletes the selected case database backup.
    /// </summary>
    public async Task DeleteSelectedBackup()
    {
        // The selection is copied first so the item confirmed and deleted stays the same if
        // SelectedBackup changes while the dialog is open.
        var selected = SelectedBackup;
        if (selected is null) { return; }

        var dialog = NavigationService.CreateMessageDialog();
        var message =
            "Are you sure you want to delete the following case database backup?" + Str.Nl2 +
            selected.Filename + Str.Nl2 +
            "The backup will be permanently deleted.";

        dialog.Configure(message, "Confirm Delete", "Delete Selected Backup", "Cancel");
        dialog.Icon = MessageBoxIcon.Question;

        var result = await dialog.ShowDialog();
        if (result != DialogResult.Yes)
        {
            return;
        }

        try
        {
            // Handles to the backup file are released before deleting it. An IOException is shown
            // in Status and the list is left as it was; other exceptions propagate to the caller.
            DataContext.GetCaseDatabase(selected.Path, AppSettings.Database.Clone()).ReleaseFileHandles();
            File.Delete(selected.Path);
            Backups.Remove(selected);
        }
        catch (IOException ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Opens the selected case database backup in the operating system's file explorer.
    /// </summary>
    public async Task ShowSelectedBackupInFilesystem()
    {
        // When nothing is selected, the command receives a null path.
        var selectedPath = SelectedBackup?.Path;
        await Commands.OpenInFilesystem.Execute(selectedPath!);
    }

    /// <summary>
    /// Restores the selected backup as the current case database after the user confirms this operation.
    /// </summary>
    public async Task RestoreSelectedBackup()
    {
        // Without a case there is nothing to restore, so the method returns without changing
        // anything.
        if (!ViewModelContext.Case.TryHold(out var caseScope))
        {
            return;
        }

        using (caseScope)
        {
            var successful = false;
            try
            {
                // Restore, create and check share this flag under SyncLock, which allows only one
                // of them at a time. Each early return below still passes through the finally
                // block.
                lock (SyncLock)
                {
                    if (IsWorking) { return; }
                    IsWorking = true;
                }

                // Replacing the database file is refused while presenting or while writes are
                // pending on the case repository; the user gets a message and nothing is moved.
                if (NavigationService.Presentation.IsPresenting)
                {
                    var message =
                        "The case database can't be restored while presenting." + Str.Nl2 +
                        "Please stop presenting and try again.";
                    await NavigationService.ShowMessageDialog(message, "Restore Backup");
                    return;
                }

                if (caseScope.Repository.HasPendingWriteTransactions)
                {
                    var message =
                        "The case database can't be restored because the case database is busy." + Str.Nl2 +
                        "Please wait until all current processes have finished and try again.";
                    await NavigationService.ShowMessageDialog(message, "Restore Backup");
                    return;
                }

                ResetStatus();
                Status = "Restoring backup...";

                var backup = SelectedBackup;
                var backupPath = backup?.Path;
                var currentPath = caseScope.CasePaths.Database;

                // Both the selected backup and the live database must exist as files. With no
                // selection, backupPath is null and this check stops the restore.
                if (!OblaRoContext.FileManager.IsFile(backupPath) || !OblaRoContext.FileManager.IsFile(currentPath))
                {
                    Status = "Database can't be found.";
                    PercentComplete = 1;
                    return;
                }

                // Name for the displaced live database. For example, a live file named case.sqlite
                // becomes case_previous.sqlite in the case folder, after the file manager adjusts
                // the path; the confirmation shows the final name.
                var name = Path.GetFileNameWithoutExtension(currentPath);
                var extension = Path.GetExtension(currentPath);
                var filename = name + "_previous" + extension;
                var temp = Path.Combine(caseScope.CasePaths.CaseFolder, filename);
                temp = OblaRoContext.FileManager.GetFirstAvailableFilePath(temp);
                filename = Path.GetFileName(temp);

                // Handle on the live database. It is passed to every move so its file handles are
                // released before the file is renamed.
                var originalDb = DataContext.GetCaseDatabase(currentPath, AppSettings.Database.Clone());
                ICaseDatabase? backupDb = null;

                var dialog = NavigationService.CreateMessageDialog();
                var confirmMessage = $"The backup \"{backup!.Filename}\" will be renamed to \"oc_dbase.sqlite\". It will then be the active database for the current case.{Str.Nl2}The current database will be renamed to \"{filename}\".{Str.Nl2}Do you want to continue restoring the selected backup?";

                dialog.Configure(confirmMessage, "Confirm Restore", "Restore Selected Backup", "Cancel");
                dialog.Icon = MessageBoxIcon.Question;

                var result = await dialog.ShowDialog();
                if (result != DialogResult.Yes)
                {
                    return;
                }

                try
                {
                    Status = "Verifying backup...";

                    var isHealthy = false;
                    // The backup is checked at RecordCounts level before anything is moved. Health
                    // is set to Pending first, so the list shows the check in progress. If the
                    // info can't be read or the check throws, Health is cleared and isHealthy
                    // stays false.
                    if (TryGetDatabaseInfo(backup.Path, out var dbInfo, out backupDb))
                    {
                        try
                        {
                            var level = DatabaseHealthCheckLevel.RecordCounts;
                            backup.Health = DatabaseHealthInfo.Pending(level);
                            var health = backupDb!.CheckHealth(level, false, ExecutionStatus.None);
                            dbInfo!.Health = health;

                            isHealthy = dbInfo.Health.IsOk;
                            backup.Health = dbInfo.Health;
                        }
                        catch (Exception ex)
                        {
                            backup.Health = null;
                            Log.Handle(ex, LogAspect.Database);
                        }
                    }
                    else
                    {
                        backup.Health = null;
                    }

                    // A backup that fails verification is never moved; the user is told to pick
                    // another backup or to repair this one first.
                    if (!isHealthy)
                    {
                        Status = $"The backup \"{backup.Filename}\" can't be restored because it has problems.";
                        PercentComplete = 1;
                        var problemMessage = Status + Str.Nl2 +
                            "Please choose a different backup, or perform Database First Aid on the selected backup and try again.";
                        dialog.Configure(problemMessage, "Unable to Restore");
                        dialog.Icon = MessageBoxIcon.Warning;

                        result = await dialog.ShowDialog();
                        return;
                    }

                    Log.Info($"Restoring case database to '{backup.Filename}'.", LogAspect.Database);
                    Status = "Renaming current database";
                    // Order matters: the live file is first moved to the temp name, which frees
                    // its path, and only then is the backup moved onto that path.
                    await MoveDatabaseFile(currentPath, temp, originalDb, backupDb!);

                    Status = "Restoring backup database";
                    // Both databases are passed so their handles are released before each move
                    // attempt.
                    await MoveDatabaseFile(backupPath!, currentPath, originalDb, backupDb!);

                    Status = "Refreshing case";
                    await Commands.RefreshCase.Execute();

                    Status = "Backup restored successfully.";
                    var successDialog = NavigationService.CreateMessageDialog();
                    successDialog.Configure("The case database backup has been restored.", "Restore");
                    successDialog.Icon = MessageBoxIcon.Information;

                    result = await successDialog.ShowDialog();

                    Log.Info($"Database restored to '{backup.Filename}'.", LogAspect.Database);
                    successful = true;
                }
                catch (Exception ex)
                {
                    // Rollback starts from whatever state the failure left behind. The presence of
                    // the temp file shows that the live database was already renamed.
                    Log.Handle(ex, LogAspect.Database);
                    Status = "Failed to restore database: " + ex.Message;

                    if (OblaRoContext.FileManager.IsFile(temp))
                    {
                        try
                        {
                            // If a file now sits at the live path, it is the moved backup. It goes
                            // back to the backup location, adjusted by the file manager in case
                            // that name is taken, and the original database is then restored from
                            // the temp name.
                            if (OblaRoContext.FileManager.IsFile(currentPath))
                            {
                                backupPath = OblaRoContext.FileManager.GetFirstAvailableFilePath(backupPath);
                                await MoveDatabaseFile(currentPath, backupPath!, originalDb, backupDb!);
                            }

                            await MoveDatabaseFile(temp, currentPath, originalDb, backupDb!);
                            await Commands.RefreshCase.Execute();

                            Log.Info("Database restore failed. Rolled back to original case database.", LogAspect.Database);
                        }
                        catch (Exception ex2)
                        {
                            Log.Handle(ex2, LogAspect.Database);
                            // If the rollback itself fails, the case may be left without a
                            // database at its live path; the error is logged and reported in
                            // Status.
                            Status = "Failed to roll back database: " + ex.Message;
                        }
                    }
                }

                // Reached after success or after a handled failure. Early returns inside the try
                // block skip it.
                PercentComplete = 1;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Status = ex.Message;
            }
            finally
            {
                // The flag is cleared on every exit path, including cancellation and early
                // returns.
                lock (SyncLock)
                {
                    IsWorking = false;
                }
            }

            // The list is reloaded only after a successful restore. The swapped files then show
            // up: the restored backup is gone and the _previous file appears.
            if (successful)
            {
                LoadBackups();
            }
        }
    }

    /// <summary>
    /// File.Move runs through the retrying wrapper, so the listed databases release their handles
    /// before each attempt.
    /// </summary>
    private static Task MoveDatabaseFile(string sourcePath, string destPath, params ICaseDatabase?[] databases)
    {
        return RunReleasingFileHandles(() =>
        {
            File.Move(sourcePath, destPath);
            return Task.CompletedTask;
        }, databases);
    }

    private Task CopyDatabaseFile(string sourcePath, string destPath, params ICaseDatabase?[] databases)
    {
        // The copy is done by the file manager and goes through the same release-and-retry wrapper
        // as the moves.
        return RunReleasingFileHandles(() => OblaRoContext.FileManager.CopyFile(sourcePath, destPath), databases);
    }

    private static async Task RunReleasingFileHandles(Func<Task> fileOperation, ICaseDatabase?[] databases)
    {
        // Up to three attempts. An IOException on attempts one or two waits 100 ms and tries
        // again; a third IOException, or any other exception, propagates to the caller.
        for (var attempt = 1; ; attempt++)
        {
            foreach (var db in databases)
            {
                // File operations require the database file handles to be released first.
                db?.ReleaseFileHandles();
            }

            try
            {
                await fileOperation();
                return;
            }
            catch (IOException) when (attempt < 3)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>
    /// Creates a new disk-backed backup of the current case database.
    /// </summary>
    public async Task CreateBackup()
    {
        // Without a case, the list is emptied rather than left showing another case's backups.
        if (!ViewModelContext.Case.TryHold(out var caseScope))
        {
            Backups.Clear();
            return;
        }

        using (caseScope)
        {
            try
            {
                lock (SyncLock)
                {
                    if (IsWorking) { return; }
                    IsWorking = true;
                }

                ResetStatus();
                Status = "Creating backup...";

                // Suggested name is the database name plus a local timestamp in yyyyMMddHHmmss
                // form, placed in the case folder and adjusted by the file manager.
                var name = Path.GetFileNameWithoutExtension(caseScope.CasePaths.Database);
                var extension = Path.GetExtension(caseScope.CasePaths.Database);
                var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                var filename = name + "_" + timestamp + extension;
                var backupPath = Path.Combine(caseScope.CasePaths.CaseFolder, filename);
                backupPath = OblaRoContext.FileManager.GetFirstAvailableFilePath(backupPath);

                var suggestedFolder = Path.GetDirectoryName(backupPath);
                var suggestedFilename = Path.GetFileName(backupPath);

                // The user may rename the backup; cancelling the prompt ends the operation before
                // any file is copied.
                var dialog = _textPromptModel();
                dialog.DisplayName = "Create New Backup";
                dialog.Prompt = "Please enter a name for the new backup:";
                dialog.YesOkCaption = "Create Backup";
                dialog.CancelCaption = "Cancel";
                dialog.Value = suggestedFilename;

                var result = await dialog.ShowDialog();
                if (result != DialogResult.Yes)
                {
                    return;
                }

                // Make sure the entered name keeps the database extension.
                filename = dialog.Value;
                // The extension check ignores case: "mybackup" becomes "mybackup.sqlite",
                // "x.SQLITE" is kept as it is, and "x.db" becomes "x.db.sqlite".
                var backupExtension = Path.GetExtension(filename);
                if (backupExtension.ToLower() != ".sqlite")
                {
                    filename += ".sqlite";
                }

                // The entered name is combined with the suggested folder, so a backup always lands
                // in the case folder, and the path is adjusted again by the file manager.
                backupPath = Path.Combine(suggestedFolder!, filename);
                backupPath = OblaRoContext.FileManager.GetFirstAvailableFilePath(backupPath);

                Log.Info($"Creating case database backup: '{filename}'.", LogAspect.Database);

                // The live database's handles are released before copying, so the copy is taken
                // from the file as it sits on disk.
                var originalDb = DataContext.GetCaseDatabase(caseScope.CasePaths.Database, AppSettings.Database.Clone());
                await CopyDatabaseFile(caseScope.CasePaths.Database, backupPath, originalDb);
                // The copy counts as half the progress; the integrity check covers the rest.
                PercentComplete = 0.5f;

                Status = "Verifying backup...";

                // Verify the backup, if the check fails, delete it.
                var hasInfo = TryGetDatabaseInfo(backupPath, out var backupInfo, out var backupDb);
                // A new backup counts as created only if it opens and passes the IntegrityCheck
                // level; exceptions from the check are logged and count as failure.
                var success = false;

                if (hasInfo)
                {
                    try
                    {
                        backupInfo!.Health = backupDb!.CheckHealth(DatabaseHealthCheckLevel.IntegrityCheck, false, ExecutionStatus.None);
                        success = backupInfo.Health.IsOk;
                    }
                    catch (Exception ex)
                    {
                        Log.Handle(ex, LogAspect.Database);
                    }
                }

                if (!success)
                {
                    Status = "Failed to verify the backup.";
                    PercentComplete = 1;
                    Log.Info("Backup failed.", LogAspect.Database);

                    // A backup that fails the check is deleted. Errors during that cleanup are
                    // ignored, so the failure status stays visible.
                    try
                    {
                        backupDb?.ReleaseFileHandles();
                        File.Delete(backupPath);
                    }
                    catch { }
                    return;
                }

                if (hasInfo)
                {
                    // The new backup is added to the front list directly, with its health result,
                    // without rescanning the folder.
                    Backups.Add(backupInfo!);
                    Status = "The backup was created successfully";
                }

                PercentComplete = 1;
                Log.Info($"Created case database backup: '{filename}'.", LogAspect.Database);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Status = ex.Message;
            }
            finally
            {
                lock (SyncLock)
                {
                    IsWorking = false;
                }
            }
        }
    }

    /// <summary>
    /// Cancels the current database backup check operation.
    /// </summary>
    public void CancelCheck()
    {
        try
        {
            // Cancels every token issued by the scan operation. The running scan notices this at
            // its next ThrowIfCancellationRequested and exits through CheckBackups'
            // OperationCanceledException handler.
            CheckBackupsOp?.CancelAllTokens();
            Status = "Check cancelled.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Checks all database backups in the case folder.
    /// </summary>
    public async Task CheckBackups()
    {
        try
        {
            lock (SyncLock)
            {
                if (IsWorking) { return; }
                IsWorking = true;
            }

            // The token is stored so OnViewDisappeared can cancel it. It is cleared only when the
            // scan completes; after a cancel or an error the stale token stays in the field.
            using var scanToken = CheckBackupsOp.CreateToken();
            _scanBackupsToken = scanToken;
            await scanToken.Run(CheckBackupsInternal);
            _scanBackupsToken = null;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            lock (SyncLock)
            {
                IsWorking = false;
            }
        }
    }

    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();
        // Opening the view only lists the backups; health is checked only when CheckBackups is
        // called.
        LoadBackups();
    }

    protected override void OnViewDisappeared()
    {
        base.OnViewDisappeared();
        // Leaving the view stops any scan that is still running.
        _scanBackupsToken?.TryCancel();
    }

    /// <summary>
    /// Returns each listed backup mapped to its opened database. CheckBackupsInternal looks up the
    /// same FileDatabaseInfo instances to run health checks without reopening the files.
    /// </summary>
    private Dictionary<FileDatabaseInfo, ICaseDatabase> LoadBackups()
    {
        if (!ViewModelContext.Case.TryHold(out var caseScope))
        {
            Backups.Clear();
            return new Dictionary<FileDatabaseInfo, ICaseDatabase>();
        }

        using (caseScope)
        {
            var caseFolder = caseScope.CasePaths.CaseFolder;
            var extension = Path.GetExtension(caseScope.CasePaths.Database);
            var originalName = Path.GetFileName(caseScope.CasePaths.Database);
            // Any file with the live database's extension counts as a candidate backup. For
            // example, if the database is case.sqlite, the search pattern is *.sqlite.
            var databaseSearchPattern = "*" + extension;
            var files = Directory.EnumerateFiles(caseFolder, databaseSearchPattern);

            var databases = new Dictionary<FileDatabaseInfo, ICaseDatabase>();

            foreach (var p in files)
            {
                var filename = Path.GetFileName(p);
                // The live database itself is skipped; names are compared ignoring case.
                if (originalName.Equals(filename, StringComparison.OrdinalIgnoreCase)) { continue; }
                // Files that can't be read as a database are silently left out of the list.
                if (TryGetDatabaseInfo(p, out var dbInfo, out var db))
                {
                    databases.Add(dbInfo!, db!);
                }
            }

            // Newest first, by modification date. SetItems replaces the whole list, so files
            // deleted outside the app disappear from it.
            var sorted = databases.Keys
                .OrderByDescending(b => b.ModifiedDate)
                .ToReadOnly();

            Backups.SetItems(sorted);
            return databases;
        }
    }

    /// <summary>
    /// Runs under the scan token. It reloads the list, then checks each backup in order, updating
    /// both the token's status and this view model's progress.
    /// </summary>
    private async Task CheckBackupsInternal(IExecutionStatus status)
    {
        ResetStatus();

        if (!ViewModelContext.Case.TryHold(out var caseScope))
        {
            Backups.Clear();
            return;
        }

        using (caseScope)
        {
            Status = "Checking backups...";
            IsCheckingBackups = true;
            try
            {
                var backups = LoadBackups();
                // Loading the list counts as the first 10 percent of the progress.
                status.SetPercentComplete(0.1f);
                PercentComplete = 0.1f;

                var items = Backups.ReadOnly;
                // The remaining 90 percent is split evenly. With three backups each item adds 0.3,
                // so 0.1 + 3 × 0.3 reaches 1.0. With no backups the loop does not run.
                var each = 0.9f / backups.Count;
                var healthy = 0;

                foreach (var backup in items)
                {
                    var db = backups[backup];
                    // Cancellation is checked before each backup, so a cancel stops the scan
                    // between files and leaves progress partly complete.
                    status.ThrowIfCancellationRequested();

                    await Task.Delay(50);

                    var level = DatabaseHealthCheckLevel.IntegrityCheck;
                    // The Pending marker shows the check in progress; the result then replaces it.
                    backup.Health = DatabaseHealthInfo.Pending(level);
                    var health = db.CheckHealth(level, false, status.ToRange(each));

                    if (health.IsOk) { healthy++; }

                    backup.Health = health;
                    // The selected backup's restore eligibility may have just changed, so the
                    // dependent property is raised after each result.
                    OnPropertyChanged(nameof(CanRestoreSelectedBackup));
                    PercentComplete += each;
                }

                // The count is already in the text; ToQuantity with ShowQuantityAs.None adds no
                // number and only adjusts the plural form, so one result reads "1 healthy backup"
                // and two read "2 healthy backups".
                Status = $"Found {healthy} healthy backup".ToQuantity(healthy, ShowQuantityAs.None) + " for the current case database.";
                PercentComplete = 1;
                return;
            }
            finally
            {
                IsCheckingBackups = false;
            }
        }
    }
}
