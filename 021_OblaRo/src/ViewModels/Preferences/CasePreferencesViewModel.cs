/*
 * A preferences page for the open case: it keeps editable paths for the Documents, Audiovisuals
 * and SynchedVideos folders and two activity-log toggles, and it can export the case activity log
 * to CSV. Reload copies the case settings into the properties. Each path setter recomputes a
 * status that Validate and the save logic read. SaveChangesInternal writes the page state into a
 * CaseSettings object. SaveChanges applies it to the real settings and persists them, while
 * IsDirty applies it to a clone and compares. Every operation first takes a hold on the case with
 * TryHold and releases it through a using block, so nothing happens when no case can be held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Preferences;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICasePreferencesViewModel))]
public sealed class CasePreferencesViewModel : PreferencesSettingsViewModelBase, ICasePreferencesViewModel
{
    /// <summary>
    /// The factory builds an export context for a given case context, which ExportCaseLogToFile
    /// does on each run.
    /// </summary>
    public CasePreferencesViewModel(Func<ICaseContext, IExportContext> exportContextFactory, IPreferencesViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        _exportContextFactory = exportContextFactory;

        DisplayName = "Case";
    }

    /// <summary>
    /// Reads every CaseActivity record and sorts them by ActivityOn, oldest first. It asks for a
    /// target path inside the case exports folder and runs the single ActivityAsCsv export. Then it
    /// opens the written file.
    /// </summary>
    public async Task ExportCaseLogToFile()
    {
        if (!ViewModelContext.Case.TryHold(out ICaseContext? caseContext))
        {
            return;
        }

        // The using block releases the hold on every exit path, including the early return for an
        // empty log and a swallowed cancellation.
        using (caseContext)
        {
            IExportContext exportContext = _exportContextFactory(caseContext);

            try
            {
                // load up all of the current case activity
                IReadOnlyArray<Models.CaseActivity> records = await caseContext.Repository.Read(r => r.Select<Models.CaseActivity>());
                records = records.OrderBy(r => r.ActivityOn).ToReadOnly();

                // With no records the user gets a message and no folder is created and no file
                // dialog opens.
                if (records.Count == 0)
                {
                    await NavigationService.ShowMessageDialog("No logged case activity was found to export.", "Export Case Activity Log");
                    return;
                }

                // The exports folder is created before browsing so the save dialog can start
                // inside it.
                ViewModelContext.FileManager.EnsureFolder(exportContext.CasePaths.ExportsFolder);
                string outputPath = await CaseActivityCsvExport.BrowseForOutputPath(exportContext.CasePaths.ExportsFolder, NavigationService);

                IReadOnlyArray<IExport> exports = await exportContext.CreateExports(ExportFormat.ActivityAsCsv, records, outputPath);
                // The CSV export is expected to yield exactly one export for the whole record set;
                // indexing [0] below relies on this guard.
                Guard.IsTrue(exports.Count == 1, "hasSingleExport");
                await exports[0].Export();
                // Any OperationCanceledException raised in this block ends the export without a
                // message, and the file is not opened.
                await Commands.OpenInFilesystem.Execute(outputPath);
            }
            catch (OperationCanceledException)
            { }
        }
    }

    /// <summary>
    /// The dialog starts at the current path made absolute, or at the absolute default when the
    /// current status says the folder does not exist. The chosen folder is stored relative to the
    /// case folder when TryGetRelativePath succeeds, otherwise as the absolute path. Assigning the
    /// property recomputes its status.
    /// </summary>
    public async Task BrowseForFolder(CaseFolder folder)
    {
        if (!ViewModelContext.Case.TryHold(out ICaseContext? caseContext))
        {
            return;
        }

        using (caseContext)
        {
            string? path = GetAbsoluteFolderPath(folder, out bool exists, out string defaultPath, caseContext);
            if (!exists)
            {
                path = defaultPath;
            }

            string title = $"Choose {folder} Folder";
            FileDialogResult result = await NavigationService.ShowOpenFolderDialog(path, title);
            // A dismissed dialog leaves the stored path unchanged.
            if (!result.Result)
            {
                return;
            }

            path = result.Paths[0];

            if (ViewModelContext.FileManager.TryGetRelativePath(caseContext.CasePaths.CaseFolder, path, out string? relativePath))
            {
                path = relativePath;
            }

            // Only the three listed folders are handled; any other CaseFolder value is ignored
            // here.
            switch (folder)
            {
                case CaseFolder.Audiovisuals:
                    AudiovisualsFolderPath = path;
                    break;
                case CaseFolder.Documents:
                    DocumentsFolderPath = path;
                    break;
                case CaseFolder.SynchedVideos:
                    SynchedVideosFolderPath = path;
                    break;
            }
        }
    }

    /// <summary>
    /// Setting a path to null makes its status unset. SaveChangesInternal then stores no entry for
    /// that folder, which is how the folder returns to its default.
    /// </summary>
    public void ResetFolderPath(CaseFolder folder)
    {
        if (!ViewModelContext.Case.IsCaseOpen)
        {
            return;
        }
        switch (folder)
        {
            case CaseFolder.Audiovisuals:
                AudiovisualsFolderPath = null;
                break;
            case CaseFolder.Documents:
                DocumentsFolderPath = null;
                break;
            case CaseFolder.SynchedVideos:
                SynchedVideosFolderPath = null;
                break;
        }
    }

    /// <summary>
    /// Only a request with reloadCaseSettings does any work. Without a case the page is disabled. A
    /// folder missing from FolderPaths becomes an empty string, which its setter treats as unset.
    /// </summary>
    public override Task Reload(bool reloadCaseSettings)
    {
        return TaskHelper.InvokeAndReturnAsTask(() =>
        {
            if (!reloadCaseSettings)
            {
                return;
            }

            if (!ViewModelContext.Case.TryHold(out ICaseContext? caseContext))
            {
                IsEnabled = false;
                return;
            }

            using (caseContext)
            {
                CasePath = caseContext.CasePaths.CaseFolder;

                IsEnabled = true;
                // reset the values manually so we don't mark ourselves dirty
                CaseSettings settings = caseContext.CaseProperties.Settings;
                DocumentsFolderPath = settings.FolderPaths.FirstOrDefault(p => p.Folder == CaseFolder.Documents)?.Path ?? string.Empty;
                AudiovisualsFolderPath = settings.FolderPaths.FirstOrDefault(p => p.Folder == CaseFolder.Audiovisuals)?.Path ?? string.Empty;
                SynchedVideosFolderPath = settings.FolderPaths.FirstOrDefault(p => p.Folder == CaseFolder.SynchedVideos)?.Path ?? string.Empty;
                // A toggle is on only when every aspect in its group is present. For example, if
                // the group holds A and B but the settings hold only A, the toggle reads false.
                // The next save then rebuilds the list without A.
                IncludeCommandExecutionInCaseLog = LogAspects.CaseActivity_CommandExecution.All(a => settings.ActivityLogAspects.Contains(a));
                IncludeDatabaseModificationsInCaseLog = LogAspects.CaseActivity_DatabaseChanges.All(a => settings.ActivityLogAspects.Contains(a));
            }
        });
    }

    /// <summary>
    /// Passes when all three statuses report Exists. Unset paths and paths equal to the default
    /// always count as existing, so only a set, non-default path pointing at a missing folder
    /// fails.
    /// </summary>
    public override bool Validate()
    {
        return  DocumentsFolderPathStatus.Exists &&
                AudiovisualsFolderPathStatus.Exists &&
                SynchedVideosFolderPathStatus.Exists;
    }

    /// <summary>
    /// Saves the page state into the case settings and writes the case properties through the
    /// repository. If the list of activity-log aspects differs afterwards, the old and new lists
    /// are logged. SequenceEqual is order-sensitive, so a reordered list also counts as a change.
    /// </summary>
    public override async Task SaveChanges()
    {
        if (!ViewModelContext.Case.TryHold(out ICaseContext? caseContext))
        {
            return;
        }

        using (caseContext)
        {
            IReadOnlyArray<LogAspect>? oldActivities = null;
            // Settings must exist before its ActivityLogAspects can be read on the next line.
            caseContext.CaseProperties.Settings ??= new CaseSettings();

            // Read before SaveChangesInternal clears and refills ActivityLogAspects, so it
            // represents the aspects before the change.
            oldActivities = caseContext.CaseProperties.Settings.ActivityLogAspects.ToReadOnly();

            SaveChangesInternal(caseContext.CaseProperties.Settings);

            await caseContext.Repository.Write(w => w.Save(caseContext.CaseProperties));

            IReadOnlyArray<LogAspect> newActivities = caseContext.CaseProperties.Settings.ActivityLogAspects.ToReadOnly();

            if (!oldActivities.SequenceEqual(newActivities))
            {
                await caseContext.ActivityLogger.LogCaseActivityLogAspectsChange(oldActivities,
                                                                                 newActivities);
            }
        }
    }

    /// <summary>
    /// Writes the page state into the given settings object, either the live settings from
    /// SaveChanges or a clone from IsDirty. If no case can be held, the settings are left
    /// untouched.
    /// </summary>
    public void SaveChangesInternal(CaseSettings settings)
    {
        if (!ViewModelContext.Case.TryHold(out ICaseContext? caseContext))
        {
            return;
        }

        using (caseContext)
        {
            IFileManager fileManager = ViewModelContext.FileManager;
            // Entries for the three managed folders are dropped first and entries for any other
            // folder are kept. A cleared path or one reset to the default therefore leaves no
            // stale entry behind.
            List<CaseFolderPath> paths = settings.FolderPaths.Where(p => !p.Folder.EqualsAny(CaseFolder.Documents,
                                                                                             CaseFolder.Audiovisuals,
                                                                                             CaseFolder.SynchedVideos)).ToList();
            // A path equal to the default is never stored: the default is represented by having no
            // entry at all.
            if (DocumentsFolderPathStatus.IsSet && !DocumentsFolderPathStatus.IsDefault)
            {
                string newPath = DocumentsFolderPath!;
                paths.SetFolderPath(CaseFolder.Documents, newPath, caseContext, fileManager);
            }
            if (AudiovisualsFolderPathStatus.IsSet && !AudiovisualsFolderPathStatus.IsDefault)
            {
                string newPath = AudiovisualsFolderPath!;
                paths.SetFolderPath(CaseFolder.Audiovisuals, newPath, caseContext, fileManager);
            }
            if (SynchedVideosFolderPathStatus.IsSet && !SynchedVideosFolderPathStatus.IsDefault)
            {
                string newPath = SynchedVideosFolderPath!;
                paths.SetFolderPath(CaseFolder.SynchedVideos, newPath, caseContext, fileManager);
            }

            // The aspect list is rebuilt only from the two toggles: command-execution aspects
            // first, then database-change aspects. Any aspect outside these two groups is lost on
            // save.
            List<LogAspect> activities = new List<LogAspect>();
            if (IncludeCommandExecutionInCaseLog)
            {
                activities.AddRange(LogAspects.CaseActivity_CommandExecution);
            }
            if (IncludeDatabaseModificationsInCaseLog)
            {
                activities.AddRange(LogAspects.CaseActivity_DatabaseChanges);
            }
            // Removes repeats when an aspect appears in both groups.
            activities.Dedupe();
            settings.ActivityLogAspects.Clear();
            settings.ActivityLogAspects.AddRange(activities);

            // SetItems replaces the folder-path entries with the filtered list plus any newly set
            // paths.
            settings.FolderPaths.SetItems(paths.AsReadOnlyArray());
        }
    }

    /// <summary>
    /// Applies the current page state to a clone of the case settings and reports dirty when the
    /// clone is no longer equivalent to the original. The live settings are never modified here.
    /// Without a case it reports false.
    /// </summary>
    public override Task<bool> IsDirty()
    {
        return TaskHelper.InvokeAndReturnAsTask(() =>
        {
            if (!ViewModelContext.Case.TryHold(out ICaseContext? caseContext))
            {
                return false;
            }

            using (caseContext)
            {
                CaseSettings settings = caseContext.CaseProperties.Settings;
                CaseSettings newSettings = settings.Clone(true);
                SaveChangesInternal(newSettings);
                bool result = !settings.IsEquivalent(newSettings);
                return result;
            }
        });
    }

    /// <summary>
    /// A new list of six fixed entries is built on each call, grouped under the keys
    /// "case.case-folders" and "case.case-activity-log".
    /// </summary>
    public override IEnumerable<PreferencesSearchEntry> GetSearchEntries()
    {
        return new List<PreferencesSearchEntry>
        {
            CreateSearchEntry("case.case-path",
                              "Case path",
                              "case.case-folders",
                              "Show the path of your case",
                              "case path directory"),
            CreateSearchEntry("case.documents-folder-path",
                              "Documents folder path",
                              "case.case-folders",
                              "Show and configure the path to the documents folder",
                              "documents folder path directory"),
            CreateSearchEntry("case.audiovisuals-folder-path",
                              "Audiovisuals folder path",
                              "case.case-folders",
                              "Show and configure the path to the audiovisuals folder",
                              "audiovisuals folder path directory"),
            CreateSearchEntry("case.synched-videos-folder-path",
                              "Synchronized video folder path",
                              "case.case-folders",
                              "Show and configure the path to the synchronized videos folder",
                              "synched synced synchronized video folder path directory"),
            CreateSearchEntry("case.case-activity-log-contents",
                              "Case activity log contents",
                              "case.case-activity-log",
                              "Configure what elements a case activity log will export",
                              "case activity log database command"),
            CreateSearchEntry("case.export-case-activity-log",
                              "Export case activity log",
                              "case.case-activity-log",
                              "Export your case activity log",
                              "export case activity log")
        };
    }

    #region Private Methods

    /// <summary>
    /// Computes the status for a folder path. An empty or whitespace path is unset and counts as
    /// existing, and so does a path matching the default. Otherwise the folder is checked on disk,
    /// with a non-absolute path first combined with the case folder. For example, "Docs" under case
    /// folder C:\Cases\A is checked as C:\Cases\A\Docs. With no case held, the status is unset,
    /// default and existing, so Validate still passes.
    /// </summary>
    private CaseFolderPathStatus OnFolderPathChanged(CaseFolder folder, string? path)
    {
        if (!ViewModelContext.Case.TryHold(out ICaseContext? caseContext))
        {
            return new CaseFolderPathStatus(isSet: false, isDefault: true, isWithinCaseFolder: true, exists: true);
        }

        using (caseContext)
        {
            bool isDefaultPath = IsDefaultCaseFolderPath(path, folder, caseContext.CasePaths);
            bool isSet = !string.IsNullOrWhiteSpace(path);
            bool isPartialPath = !PathHelper.IsAbsolutePath(path);
            bool isRelativePath = isPartialPath || ViewModelContext.FileManager.IsRelativePath(caseContext.CasePaths.CaseFolder, path);
            bool exists = !isSet || isDefaultPath;
            if (!exists && path is not null)
            {
                if (isPartialPath)
                {
                    exists = ViewModelContext.FileManager.IsFolder(Path.Combine(caseContext.CasePaths.CaseFolder, path));
                }
                else
                {
                    exists = ViewModelContext.FileManager.IsFolder(path);
                }
            }

            return new CaseFolderPathStatus(isSet, isDefaultPath, isRelativePath, exists);
        }
    }

    /// <summary>
    /// The path is converted relative to the case folder where possible. Both it and the folder's
    /// default relative path are then compared case-insensitively, after trimming slashes and
    /// backslashes from the ends only. For example, "/Media/Docs\" matches a default of
    /// "media/docs", while "media\docs" would not, because inner separators must be identical.
    /// </summary>
    private bool IsDefaultCaseFolderPath(string? path, CaseFolder folder, ICasePaths paths)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        if (ViewModelContext.FileManager.TryGetRelativePath(paths.CaseFolder, path, out string? relativePath))
        {
            path = relativePath;
        }

        string defaultRelativePath = folder.GetDefaultRelativeFolderPath();

        // compare in lower case and trim useless slashes from the start and end of the path
        defaultRelativePath = defaultRelativePath.Trim('\\', '/').ToLower();
        path = path.Trim('\\', '/').ToLower();

        bool result = defaultRelativePath == path;
        return result;
    }

    /// <summary>
    /// Returns the path the folder dialog should start from: the stored path when set, else the
    /// default. The absolute default comes back through defaultPath. Both are made absolute by
    /// combining non-absolute values with the case folder. exists mirrors the folder's current
    /// status, and an unknown folder gives null, an empty default and false.
    /// </summary>
    private string? GetAbsoluteFolderPath(CaseFolder folder, out bool exists, out string defaultPath, ICaseContext caseContext)
    {
        string? result;
        switch (folder)
        {
            case CaseFolder.Audiovisuals:
                result = AudiovisualsFolderPathStatus.IsSet ? AudiovisualsFolderPath : DefaultAudiovisualsFolderPath;
                defaultPath = DefaultAudiovisualsFolderPath;
                exists = AudiovisualsFolderPathStatus.Exists;
                break;
            case CaseFolder.Documents:
                result = DocumentsFolderPathStatus.IsSet ? DocumentsFolderPath : DefaultDocumentsFolderPath;
                defaultPath = DefaultDocumentsFolderPath;
                exists = DocumentsFolderPathStatus.Exists;
                break;
            case CaseFolder.SynchedVideos:
                result = SynchedVideosFolderPathStatus.IsSet ? SynchedVideosFolderPath : DefaultSynchedVideosFolderPath;
                defaultPath = DefaultSynchedVideosFolderPath;
                exists = SynchedVideosFolderPathStatus.Exists;
                break;
            default:
                result = null;
                defaultPath = string.Empty;
                exists = false;
                break;
        }

        if (!string.IsNullOrWhiteSpace(result) && !PathHelper.IsAbsolutePath(result))
        {
            result = Path.Combine(caseContext.CasePaths.CaseFolder, result);
        }
        if (!string.IsNullOrWhiteSpace(defaultPath) && !PathHelper.IsAbsolutePath(defaultPath))
        {
            string casePath = caseContext.CasePaths.CaseFolder;
            defaultPath = Path.Combine(casePath, defaultPath);
        }

        return result;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Set only by Reload from the held case context.
    /// </summary>
    public string CasePath
    {
        get => _casePath;
        private set => Notifier.SetProperty(ref _casePath, value);
    }

    /// <summary>
    /// When SetProperty reports no change, the setter returns early, so the status, including its
    /// disk check, is recomputed only on a real change. A change notification is also raised after
    /// the status is updated.
    /// </summary>
    public string? AudiovisualsFolderPath
    {
        get => _audiovisualsFolderPath;
        set
        {
            if (!Notifier.SetProperty(ref _audiovisualsFolderPath, value))
            {
                return;
            }

            AudiovisualsFolderPathStatus = OnFolderPathChanged(CaseFolder.Audiovisuals, value);
            OnPropertyChanged();
        }
    }

    public string? DocumentsFolderPath
    {
        get => _documentsFolderPath;
        set
        {
            if (!Notifier.SetProperty(ref _documentsFolderPath, value))
            {
                return;
            }

            DocumentsFolderPathStatus = OnFolderPathChanged(CaseFolder.Documents, value);
            OnPropertyChanged();
        }
    }

    public string? SynchedVideosFolderPath
    {
        get => _synchedVideosFolderPath;
        set
        {
            if (!Notifier.SetProperty(ref _synchedVideosFolderPath, value))
            {
                return;
            }

            SynchedVideosFolderPathStatus = OnFolderPathChanged(CaseFolder.SynchedVideos, value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The three statuses are written only by their path setters. Validate, SaveChangesInternal and
    /// GetAbsoluteFolderPath read them, so they must stay in step with the paths.
    /// </summary>
    public CaseFolderPathStatus DocumentsFolderPathStatus
    {
        get => _documentsFolderPathStatus;
        private set => Notifier.SetProperty(ref _documentsFolderPathStatus, value);
    }

    public CaseFolderPathStatus AudiovisualsFolderPathStatus
    {
        get => _audioVisualsFolderPathStatus;
        private set => Notifier.SetProperty(ref _audioVisualsFolderPathStatus, value);
    }

    public CaseFolderPathStatus SynchedVideosFolderPathStatus
    {
        get => _synchedVideosFolderPathStatus;
        private set => Notifier.SetProperty(ref _synchedVideosFolderPathStatus, value);
    }

    /// <summary>
    /// Read by SaveChangesInternal, which adds the CaseActivity_DatabaseChanges aspects when this
    /// is true.
    /// </summary>
    public bool IncludeDatabaseModificationsInCaseLog
    {
        get => _includeDatabaseModificationsInCaseLog;
        set => Notifier.SetProperty(ref _includeDatabaseModificationsInCaseLog, value);
    }

    /// <summary>
    /// Read by SaveChangesInternal, which adds the CaseActivity_CommandExecution aspects when this
    /// is true.
    /// </summary>
    public bool IncludeCommandExecutionInCaseLog
    {
        get => _includeCommandExecutionInCaseLog;
        set => Notifier.SetProperty(ref _includeCommandExecutionInCaseLog, value);
    }

    /// <summary>
    /// These defaults can be relative; GetAbsoluteFolderPath combines them with the case folder
    /// before they are shown in a dialog.
    /// </summary>
    public string DefaultDocumentsFolderPath => Constants.DefaultDocumentsFolder;
    public string DefaultAudiovisualsFolderPath => Constants.DefaultAudiovisualsFolder;
    public string DefaultSynchedVideosFolderPath => Constants.DefaultSynchedVideosFolder;

    #endregion

    #region Fields

    private readonly  Func<ICaseContext, IExportContext>    _exportContextFactory;
    private           string?                               _documentsFolderPath;
    private           string?                               _audiovisualsFolderPath;
    private           string?                               _synchedVideosFolderPath;
    private           string                                _casePath;
    private           CaseFolderPathStatus                  _documentsFolderPathStatus;
    private           CaseFolderPathStatus                  _audioVisualsFolderPathStatus;
    private           CaseFolderPathStatus                  _synchedVideosFolderPathStatus;
    private           bool                                  _includeDatabaseModificationsInCaseLog;
    private           bool                                  _includeCommandExecutionInCaseLog;
    #endregion
}
