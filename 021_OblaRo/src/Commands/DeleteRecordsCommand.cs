using Humanizer;
using OblaRo.Media;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.IO;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Logging;
using OblaRo.Extensions;
using OblaRo.Collections;
using OblaRo.Messaging;
using OblaRo.Threading;


namespace OblaRo.Commands;



/// <summary>
/// A command to delete one or more items from the case.
/// </summary>
/// <remarks>
/// The command parameter identifies the item to delete.
/// <para/>
/// If the parameter isn't set, but the CurrentItems property has been set, then the current items will be deleted.
/// If neither of these are set ,then no items will be deleted and the command will no-op.
/// </remarks>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IDeleteRecordsCommand))]
public class DeleteRecordsCommand : RecordCommandBase<IDeleteRecordsCommandParameter>, IDeleteRecordsCommand
{
    /// <summary>
    /// Initialize a new instance.
    /// </summary>
    /// <param name="mediaProvider">The service used to create media.</param>
    /// <param name="mediaContext">The service providing facilities for working with loaded media.</param>
    /// <param name="commandContext">The context required by commands.</param>
    public DeleteRecordsCommand(IMediaProvider mediaProvider, IMediaContext mediaContext, ICommandContext commandContext)
        : base(commandContext)
    {
        MediaProvider = mediaProvider;
        MediaContext = mediaContext;

        DisplayName = "Delete";
        IsLongRunning = true;

        ExecutionRequires.ElapsedSinceLastExecution = TimeSpan.Zero;
    }


    protected override bool CanExecuteOverride(IDeleteRecordsCommandParameter? parameter, ICaseContext caseContext)
    {
        bool isUsingDefaultItems = parameter?.Records is null;
        var records = GetRecords(parameter, false, isUsingDefaultItems);

        //Prevent deleting of custom treatment files that are shared (linked) with another treatment.
        bool containsShared = records.OfType<IL2Media>()
                                     .Any(r => r.Parent is IL1MediaWithFile f && f.IsFileShared);

        // Only blocked when file deletion is both required and requested, and some L2 media has a
        // parent whose file is shared.
        if (parameter?.IsFileDeletionRequired == true
            && parameter?.DeleteFiles == true
            && containsShared)
        {
            return false;
        }

        return base.CanExecuteOverride(parameter, caseContext);
    }


    protected override async Task<CommandResult> ExecuteOverride(IDeleteRecordsCommandParameter? parameter, ICaseContext caseContext, IExecutionStatus status)
    {
        bool isUsingDefaultItems = parameter?.Records is null;
        var records = GetRecords(parameter, false, isUsingDefaultItems, out bool? isDeletingNotebookItemAsMedia);
        bool deleteFiles = parameter?.DeleteFiles ?? false;
        // With no parameter, the prompt is shown, notifications are on and files are kept.
        bool confirm = parameter?.SuppressConfirmationPrompt != true;
        bool notify = parameter?.SuppressNotifications != true;
        bool fromNotebook = parameter?.IsDeletingFromNotebook == true
            || isDeletingNotebookItemAsMedia == true;


        // With nothing to delete, the command completes without touching the status message.
        if (records is null || records.Count == 0)
            return CommandResult.Completed;


        //Non-inlined as this is set to Empty after deletion.
        if (notify)
        {
            status.Message = $"Deleting {"item".ToQuantity(records.Count, ShowQuantityAs.None)}...";
        }
        else
        {
            status.Message = string.Empty;
        }

        // The query phase ends at 0.5, which is set explicitly before deleting; the delete phase
        // ends at 1.0.
        float progressQuery = 0.5f;
        float progressDelete = 1.0f;

        // This must run before anything is deleted, while the tree still holds the records being
        // deleted.
        var toSelect = FindNextSelected(parameter, records, out var tree);
        bool deleteSharedAnnotations = parameter?.DoNotDeleteSharedAnnotations != true;
        // The delete set can hold more ids than records, such as related annotations. keysToDelete
        // is what gets removed, while records drive the messages and the activity log.
        var deleteSet = await GetDeleteSet(records, deleteSharedAnnotations, caseContext, status.ToRange(progressQuery));
        var keysToDelete = deleteSet.Ids;


        //Confirmation
        if (confirm)
        {
            bool deleteItems = await Confirm(records, deleteSet, deleteFiles, fromNotebook, caseContext);

            if (!deleteItems)
            {
                if (notify)
                    CommandContext.Messenger.Notify("Delete was cancelled.");

                // Cancelling returns before any change; the delete set was only read.
                return CommandResult.Cancelled;
            }

        }


        //Delete the items
        status.PercentComplete = progressQuery;

        await DeleteRecords(keysToDelete, deleteFiles, "Delete items",
                            notify, caseContext,
                            status.ToRange(progressDelete));

        // The activity log receives the requested records, not the expanded delete set.
        await caseContext.ActivityLogger.LogRecordChange(records, RecordSourceOperation.Delete);

        status.Message = string.Empty;
        status.PercentComplete = 1f;

        if (toSelect is not null && tree is not null)
        {
            //Small delay to give the data binding time to update so the existing tree items sync selection/expansion with the new tree items.
            Task.Run(async () =>
            {
                await Task.Delay(500);
                await tree.SelectRecord(toSelect, bringToTop: false, doNotExpand: true);
            })
            .HandleFaulted();
        }

        if (notify)
            CommandContext.Messenger.Notify($"Deleted {"item".ToQuantity(records.Count)}.");


        return CommandResult.Completed;
    }


    async Task<RecordDeleteSet> GetDeleteSet(IReadOnlyArray<IRecord> records, bool deleteOtherTreatments, ICaseContext caseContext, IExecutionStatus status)
    {
        using var repo = await caseContext.Repository.OpenRead(status.CancellationToken);
        return await RecordDeleteSet.Build(records, deleteOtherTreatments, repo, status);
    }


    /// <summary>
    /// Records are deleted and child counts updated inside one read-write repository scope and
    /// committed together. Files are deleted only after that scope is disposed.
    /// </summary>
    async Task DeleteRecords(IReadOnlyArray<DatabaseId> ids, bool deleteAllFiles, string statusLabel, bool notify, ICaseContext caseContext, IExecutionStatus status)
    {
        try
        {
            if (ids.Count == 0)
                return;


            if (notify)
            {
                status.Message = $"{statusLabel}...";
            }
        

            IReadOnlyArray<string> pathsToDelete;


            using (var repo = await caseContext.Repository.OpenReadWrite(status.CancellationToken))
            {
                if(!deleteAllFiles)
                {
                    //Unload just treatment in the notebook being deleted. When annotations
                    // are deleted, OnPropertyChanged happens while the treatment is loaded, but 
                    // it's already been deleted, so it's not properly reloaded.
                    var paths = await repo.FindPaths(ids, status.CancellationToken);

                    foreach(string path in paths)
                        await MediaContext.UnloadMedia(path);
                }

                pathsToDelete = await GetPathsToDelete(ids, deleteAllFiles, repo, status);

                //Any media records that aren't deleted (they're part of a notebook)
                // also update counts.
                var parentsToUpdate = ids.Select(i => i.Parent).Except(ids).Where(i => !i.IsEmpty).ToReadOnly();


                Log.Info($"Deleting {ids.Count:N0} records.");

                await repo.Delete(ids);
                // Child counts are updated after the delete so they reflect the removed records,
                // and both happen before the commit.
                await repo.UpdateChildCounts(parentsToUpdate, status.CancellationToken);

                await repo.CommitChanges();
            }


            // The database work fills the first half of this range and file deletion the second.
            status.PercentComplete = 0.5f;

            Log.Info($"Deleting {pathsToDelete.Count:N0} files.");

            await DeleteFiles(pathsToDelete, caseContext);

            status.PercentComplete = 1f;
        }
        finally
        {
            // Progress reaches 1 even when nothing was deleted or an exception escapes.
            status.PercentComplete = 1f;
        }
    }


    async Task<IReadOnlyArray<string>> GetPathsToDelete(IReadOnlyArray<DatabaseId> ids, bool deleteAllFiles, IRepositoryReadContext repo, IExecutionStatus status)
    {
        var pathsToDelete = new List<string>();


        if(deleteAllFiles)
        {
            var paths = await repo.FindPaths(ids, status.CancellationToken);
            pathsToDelete.AddRange(paths);  

            //Associated native notebooks.
            var nativeNotebookIds = ids.Where(i => i.Is<Notebook>()).ToReadOnly(); ;

            if(nativeNotebookIds.Any())
            {
                var filter = new RecordFilterList(RecordFilterCombineMethod.And)
                {
                    new NotebookIsNativeFilter(true),
                    new PrimaryKeyInFilter(nativeNotebookIds.SelectToArray(i => i.PrimaryKey))
                };


                var nativeNotebooks = await repo.Select<Notebook>(new RecordRange(filter));

                var filePaths = nativeNotebooks.SelectToReadOnlyWhereNotNull(n => n.GetAbsoluteNativeFilePath());
                pathsToDelete.AddRange(filePaths);
            }
        }



        //Delete a transcript and all of its commentaries, sources, XML, etc.
        var transcriptIds = ids.Where(i => i.Is<Transcript>()).ToReadOnly();
        var transcriptPaths = await repo.FindPaths(transcriptIds, status.CancellationToken);

        foreach (string transcriptPathRaw in transcriptPaths)
        {
            // Stored paths may use '/', so they are switched to '\\' before the folder and base
            // name are split off.
            string transcriptPath = transcriptPathRaw.Replace('/', '\\');
            string folderPath = Path.GetDirectoryName(transcriptPath)!;
            // For example, "C:\Case\Transcripts\depo1.txt" gives folder "C:\Case\Transcripts" and
            // pattern "depo1*", so sibling files sharing the base name are collected along with
            // the transcript itself.
            string filter = $"{Path.GetFileNameWithoutExtension(transcriptPath)}*";

            if(Directory.Exists(folderPath))
            {
                var matches = Directory.EnumerateFiles(folderPath, filter);

                if(matches.Any())
                {
                    pathsToDelete.AddRange(matches);
                }
            }
        }

        pathsToDelete.AddRange(transcriptPaths);



        var filterAnnotations = new PrimaryKeyInFilter(ids.Where(i => i.Is<IAnnotationRecord>()).Select(i => i.PrimaryKey).ToArray());
        var annotations = await repo.Select<IL3Media>(new RecordRange(filterAnnotations));
        var filesToDelete = annotations.ToReadOnlyWhereOfType<IAnnotationRecord>()
                                       .Select(t => t.GetAbsoluteFilePath())
                                       .WhereNotNull();


        pathsToDelete.AddRange(filesToDelete);


        //Remove inaccessible/nonexistent
        for (int n = 0; n < pathsToDelete.Count; n++)
        {
            string path = pathsToDelete[n];

            string resolvedPath = CommandContext.FileManager.PreparePath(path);

            if (!CommandContext.FileManager.IsFile(resolvedPath))
            {
                // Removing at n shifts the next path into slot n, so n is stepped back to check
                // it. Only existing files are kept, each replaced by its resolved form.
                pathsToDelete.RemoveAt(n);
                --n;
                continue;
            }

            pathsToDelete[n] = resolvedPath;
        }


        // The same file can be collected more than once, such as a transcript matched by its own
        // prefix pattern and added again from transcriptPaths. Duplicates are removed
        // case-insensitively after paths are resolved.
        pathsToDelete.Dedupe(StringComparer.OrdinalIgnoreCase);
        return pathsToDelete.AsReadOnlyArray();
    }


    async Task DeleteFiles(IReadOnlyArray<string> paths, ICaseContext caseContext)
    {
        var fm = CommandContext.FileManager;

        var caseFolders = new[]
        {
            caseContext.CasePaths.GetAbsoluteFolderPath(CaseFolder.Transcripts),
            caseContext.CasePaths.GetAbsoluteFolderPath(CaseFolder.Documents),
            caseContext.CasePaths.GetAbsoluteFolderPath(CaseFolder.Treatments),
            caseContext.CasePaths.GetAbsoluteFolderPath(CaseFolder.Audiovisuals)
        };


        var failedToDelete = new List<string>();


        foreach (string path in paths)
        {
            try
            {
                // Records were committed before this loop, so a failure here never restores them.
                await fm.DeleteWithRetries(path, 1000, 10000);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Files that are locked or lack permission are collected and reported together in
                // one dialog, and the loop goes on to the next file.
                failedToDelete.Add(path);
                continue;
            }
            catch (Exception ex)
            {
                // Any other error is logged and rethrown, which skips the remaining files and the
                // warning dialog.
                Log.Handle(ex, LogAspect.FileIO);
                throw;
            }


            //Remove empty case folders - in order of restriction.
            string? folderPath = Path.GetDirectoryName(path);


            // Only the first case folder containing the file's folder is cleaned, so each file
            // triggers at most one upward walk. A file outside every case folder leaves its
            // folders untouched.
            foreach (string caseFolderPath in caseFolders)
            {
                if (fm.TryGetRelativePath(caseFolderPath, folderPath!, out string? relativeFolderPath))
                {
                    DeleteEmptyFolders(caseFolderPath, relativeFolderPath!);
                    break;
                }
            }
        }


        if(failedToDelete.Any())
        {
            string message;

            // One failure names the file in the dialog; several failures use a general message
            // without paths.
            if (failedToDelete.Count() > 1)
            {
                message = "Some files are currently in use and can't be deleted at this time." +
                    $"{Str.Nl2}Please close any apps using the files, then delete the files from the case folder.";
            }
            else
            {
                message = "The following file is currently in use and can't be deleted at this time:" +
                    $"{Str.Nl2}{failedToDelete[0]}" +
                    $"{Str.Nl2}Please close any apps using the file, then delete the file from the case folder.";
            }

            Log.Warning($"Failed to delete {failedToDelete.Count} paths.");

            await CommandContext.NavigationService.ShowWarningDialog(message, "Unable to Delete Files");
        }
    }

    internal static void DeleteEmptyFolders(string rootFolderPath, string relativeFolderPath, Action<string>? deleteFolder = null)
    {
        // Deleting a folder can be swapped out through deleteFolder; it defaults to
        // DeleteEmptyFolder.
        deleteFolder ??= DeleteEmptyFolder;


        var folders = relativeFolderPath.Split(PathHelper.PathSeparators, StringSplitOptions.RemoveEmptyEntries);
        int folderCount = folders.Length;

        // Walks from the deepest folder upward and stops at the first one that still has entries,
        // because no ancestor of it can be empty. For "a\b\c" it checks root\a\b\c, then root\a\b,
        // then root\a. The root itself is never checked because n stops at 1.
        for (int n = folderCount; n > 0; n--)
        {
            string checkFolderPath = Path.Combine([rootFolderPath, ..folders.Take(n)]);

            try
            {
                var entries = Directory.EnumerateFileSystemEntries(checkFolderPath);

                if(entries.Any())
                {
                    break;
                }

                deleteFolder(checkFolderPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warning("Failed to delete an empty folder: " + ex.Message);
                break;
            }
        }
    }

    static void DeleteEmptyFolder(string folderPath)
    {
        var dirInfo = new DirectoryInfo(folderPath);

        // Clear the read-only attribute so Directory.Delete doesn't reject the folder. With
        // recursive set to false it still throws if entries appeared after the emptiness check.
        if (dirInfo.Attributes.HasFlag(FileAttributes.ReadOnly))
        {
            dirInfo.Attributes &= ~FileAttributes.ReadOnly;
        }

        Directory.Delete(folderPath, false);
    }


    async Task<bool> Confirm(IReadOnlyArray<IRecord> records, RecordDeleteSet deleteSet,
        bool deleteFiles, bool isDeletingFromNotebook, ICaseContext caseContext)
    {
        var allIds = deleteSet.Ids;
        string message = "Are you sure you want to";


        bool isNative = records.All(r => r is Notebook);
        bool isSessionNotebook = isNative && records.All(r => r is Notebook n && n.IsAttachmentRequired);
        bool isMediaScene = records.All(r => r is MediaScene);
        bool isDesignationScene = records.All(r => r is DesignationScene);
        bool isTimelineScene = records.All(r => r is TimelineScene);


        // Attached media are described as removed from their list or notebook rather than deleted.
        bool isAttachedMedia = isSessionNotebook || isMediaScene || isDesignationScene || isTimelineScene; 

        bool isDeposition = records.All(r => r is Deposition);
        bool isMedia = records.All(r => r is IMediaRecord);
        // The closing sentence about files is left out only when every record is an annotation
        // record.
        bool warnFiles = !records.All(r => r is IAnnotationRecord);

        string afterRecordLabel = string.Empty;

        if (isAttachedMedia)
        {
            string mediaType = isSessionNotebook ? "notebook" :
                isMediaScene ? "media script" :
                isTimelineScene ? "timeline" :
                "designation list";

            if (records.Count > 1)
            {
                message += $" remove these {records.Count:N0} from the {mediaType}?";
            }
            else
            {
                message += $" remove this from the {mediaType}?";
            }
        }
        else if (isDeposition)
        {
            if (records.Count > 1)
            {
                message += $" delete these {records.Count:N0} transcripts?";
            }
            else
            {
                message += $" delete this transcript?";
            }
        } 
        else
        {
            if (records.Count > 1)
            {
                message += $" delete these {records.Count:N0} items?";
            }
            else
            {
                message += $" delete this item?";
            }
        }


        if (isMedia)
        {
            var recordIds = records.Select(r => r.DatabaseId).OrderBy(i => i).ToArray();


            // Counts distinct parents of the notebook entries in the delete set, so three entries
            // spread over two notebooks give 2.
            int associatedNotebookIds = allIds.Where(a => a.IsNotebook()).Select(a => a.Parent).Distinct().Count();
            // Produces wording such as "1 notebook" or "2 notebooks".
            string notebookCaption = "notebook".ToQuantity(associatedNotebookIds);



            //Associated annotation/scene hierarchy.
            var associatedLinks = allIds.Where(a => a.IsMedia() && !recordIds.Contains(a)).ToReadOnly();
            var parentNotebookIds = ReadOnlyArray<DatabaseId>.Empty;

            if (associatedLinks.Any())
            {
                //Find all media items in designation lists and media scripts that 
                // are also added to the notebook.
                var repo = caseContext.Repository;

                using(var read = await repo.OpenRead())
                {
                    var recs = associatedLinks.Select(a => a.Parent).Distinct().ToReadOnly();
                    var associatedScenes = await read.FindDatabaseIdsHavingAttachments(recs);
               
                    var sceneIds = associatedScenes.Where(a => a.IsScene());

                    // Scenes that are themselves chosen, or whose parent is chosen, are left out
                    // so the message names only lists that survive.
                    parentNotebookIds = sceneIds.Where(a => !recordIds.Contains(a) && !recordIds.Contains(a.Parent))
                                                .Select(s => s.Parent)
                                                .ToReadOnly();
                }
            }



            // Surviving scenes are mapped to their root list and merged with notebooks found
            // through attachments. Each list is counted once.
            var parentIds = allIds.Where(a => a.IsScene() && !recordIds.Contains(a) && !recordIds.Contains(a.Parent))
                                  .Select(a => a.FindRoot())
                                  .Concat(parentNotebookIds)
                                  .Distinct()
                                  .ToReadOnly();

            bool isDesignations = parentIds.All(s => s.IsMedia(MediaType.Designations));
            bool isMediaScript = parentIds.All(s => s.IsMedia(MediaType.MediaScript));
            bool isTimelines = parentIds.All(s => s.IsMedia(MediaType.MediaScript));


            // This wording is kept when the parent lists are of mixed types.
            string listType = "designation lists, media scripts, and/or timelines";
            if (isDesignations)
                listType  = parentIds.Count == 1 ? "designation list" : "designation lists";
            else if(isMediaScript)
                listType = parentIds.Count == 1 ? "media script" : "media scripts";
            else if(isTimelines)
                listType = parentIds.Count == 1 ? "timeline" : "timelines";



            if (isDeposition)
            {
                int designationsCount = CountDesignations(deleteSet);

                if (designationsCount > 0)
                {
                    string v = $"There {(designationsCount > 1 ? "are" : "is")} " +
                                    $"{designationsCount:N0} associated " +
                                    "designation".ToQuantity(designationsCount, ShowQuantityAs.None) +
                                    " which will be removed from " +
                                    $"{(designationsCount > 1 ? "their" : "its")} " +
                                    listType + ".";

                    if (associatedNotebookIds > 0)
                        v += $" Entries will also be removed from {notebookCaption}.";

                    afterRecordLabel += $"{Str.Nl2}{v}";
                }
            }
            else if (parentIds.Count > 0)
            {
                var overlapStatement = string.Empty;
                if (associatedNotebookIds > 0)
                    overlapStatement = $" and {notebookCaption}";

                string c = $"{(records.Count > 1 ? "These" : "This")} " +
                    $"media will also be removed from {parentIds.Count:N0} {listType}{overlapStatement}.";
                    
                afterRecordLabel += $"{Str.Nl2}{c}";
            }
            //associatedLinks.Any == false when deleting a media scene via the designation/preference lists,
            // but the scene is linked to a notebook that's not being deleted at the same time.
            //Still need a caption - this is the easiest way to inform the user of the impact of changes.
            else if (associatedNotebookIds > 0)
            {
                string c = $"{(records.Count > 1 ? "These" : "This")} media will also be removed from {notebookCaption}.";

                afterRecordLabel += $"{Str.Nl2}{c}";
            }


            if (isDeletingFromNotebook)
            {
                string letterNo = records.Count > 1 ? "These" : "This";
                string theyIt = records.Count > 1 ? "they belong" : "it belongs";

                string recCaption = records.Count > 1 ? "These media records" : "this media record";


                string s =
                     $"THIS WILL DELETE {recCaption.ToUpper()} FROM YOUR ENTIRE CASE. " +
                    $"{Str.Nl}You are not deleting from a notebook, but from the media itself. " +
                    $"{letterNo} media will be permanently removed from any documents, audiovisuals, or lists " +
                    $"{theyIt} to.";

                // The notebook warning is placed ahead of any other consequence text.
                afterRecordLabel = $"{Str.Nl2}{s}{afterRecordLabel}";
            }
        }

        message += Str.Nl2 + OblaRo.Extensions.StringExtensions.Join(records.Select(r => r.GetLabel()), Str.Nl);    
        message += afterRecordLabel;

        if (warnFiles)
        {
            message += Str.Nl2;

            // Depositions always state that files will be deleted, whatever deleteFiles is.
            // Attached media never say so.
            if (isDeposition || (deleteFiles && !isAttachedMedia))
            {
                message += "All associated files will also be deleted.";
            }
            else
            {
                message += "Any associated files will not be deleted.";
            }
        }

        var msg = CommandContext.NavigationService.CreateMessageDialog();
        
        msg.Configure(MessageBox.WarningWithCancel(message, "Delete Items", "Delete"));

        var result = await msg.ShowDialog();


        // Only Yes confirms; any other result counts as cancelling.
        return (result == DialogResult.Yes);
    }

    internal static int CountDesignations(RecordDeleteSet deleteSet)
    {
        // Designations that the delete set marks as orphaned are excluded. For example, 5
        // designation ids with 2 orphaned give 3.
        var orphaned = deleteSet.OrphanedDesignationIds.ToHashSet();
        return deleteSet.Ids.Count(i => i.IsMedia(MediaType.Designation) && !orphaned.Contains(i));
    }

    /// <summary>
    /// Determine which record should be selected after all <paramref name="toDelete"/> items are deleted.
    /// </summary>
    /// <param name="parameter">Delete command parameters.</param>
    /// <param name="toDelete">Records being deleted.</param>
    /// <param name="tree">Containing tree.</param>
    /// <returns>A record that, after <paramref name="toDelete"/> items are deleted, should be selected.</returns>
    internal ICaseRecord? FindNextSelected(IDeleteRecordsCommandParameter? parameter,
                                              IReadOnlyArray<IRecord> toDelete, out IMediaTreeViewModel? tree)
    {
        //If confirmation is suppressed the selection is likely to be animated and can disrupt other animations.
        // For example, the first item from a list being deleted. The restored selection animation starts, and
        // changes a border color (for example), while the list item delete animation is overriding it resulting
        // in a flickering border as the delete happens within the selection animation.
        //The calling code also needs to suppress selection changes; however this is a potentially dangerous
        // action, so it's done here as well.
        //Designations has thinks like references to the tree view it's in. Selecting before deleting will
        // corrupt it (at this time)
        if(parameter is not null && parameter.SuppressSelectionAdvance)
        {
            tree = null;
            return null;
        }

        return FindNextSelected(toDelete, out tree);
    }


    /// <summary>
    /// Determine which record should be selected after all <paramref name="toDelete"/> items are deleted.
    /// </summary>
    /// <param name="toDelete">Records being deleted.</param>
    /// <param name="tree">Containing tree.</param>
    /// <returns>A record that, after <paramref name="toDelete"/> items are deleted, should be selected.</returns>
    protected ICaseRecord? FindNextSelected(IReadOnlyArray<IRecord> toDelete, out IMediaTreeViewModel? tree)
    {
        tree = null;

        // Without a last-focused tree there is nothing to reselect.
        if (!CommandContext.NavigationService.TryGetLastFocused(out tree))
            return null;


        var selected    = tree.TreeItems.SelectedDescendants;
        var allExpanded = tree.TreeItems.ExpandedDescendants;


        //Only records that are being deleted are selected (could be no selection, in which case we should no-op)
        var selectedInDelete = selected.Where(n => toDelete.ContainsEquivalent(n.Item)).ToReadOnly();

        // When none of the selected items is being deleted, the selection stays as it is.
        if (selectedInDelete.Count == 0)
            return null;


        //Only the first selected item is considered when scanning for an item to replace the selection.
        //If multiple items and selected and one is too far down the selection range, no selection will change after deletion.
        var primarySelected = selectedInDelete.First();

        int candidateIndex = allExpanded.IndexOfEquivalent(primarySelected);
        // When the selected item isn't among the expanded items, no replacement is looked for.
        if (candidateIndex < 0)
            return null;


        // Scans forward in expanded order and skips items that are also being deleted.
        while (++candidateIndex < allExpanded.Count)
        {
            var candidate = allExpanded[candidateIndex];

            if (toDelete.ContainsEquivalent(candidate.Item))
                continue;

            bool isSameParent = candidate.Parent == primarySelected.Parent;
            bool nextOutdents = candidate.Level < primarySelected.Level;

            // The new selection is a sibling or an item at a shallower level; deeper items under
            // other parents are passed over. Items that aren't ICaseRecord are also passed over.
            if (isSameParent || nextOutdents)
            {
                if (candidate.Item is ICaseRecord c)
                    return c;
            }

            if (candidateIndex + 1 >= allExpanded.Count)
                break;
        }

        return null;
    }


    protected IMediaProvider MediaProvider { get; }

    protected IMediaContext MediaContext { get; }
}
