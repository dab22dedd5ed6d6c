/*
 * Context-menu commands that create notebooks and scripts in a media tree, or open an add or edit
 * media dialog at a computed position. Each command first narrows SelectedRecords to exactly one
 * suitable record and silently does nothing otherwise. Most then take a hold on the current case
 * through TryHold, which can fail and also ends the command quietly, and dispose that hold in a
 * finally block. New records go through AddRecord with a parent and an optional child index. Media
 * additions and edits go through AddMediaInternal and EditMediaInternal, which configure a model
 * from _addMediaModelFactory and show its dialog. Insert variants read the selected item's child
 * index from the repository and add one when inserting after it.
 */
using Humanizer;
namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// Represents the contextual menu for a media tree.
/// </summary>
public partial class MediaTreeContextualMenuViewModel : ContextualMenuViewModel, IMediaTreeContextualMenuViewModel
{
    /// <summary>
    /// Adds a new designation script to the selected tree item.
    /// </summary>
    public async Task AddDesignationScriptToSelected()
    {
        // A false result from TryHold ends the command before the try block, so there is nothing
        // to dispose on that path.
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return;
        try
        {
            var selected = await GetSelectedRecords<ICaseRecord>(false);
            // A notebook becomes the parent only when it is the sole selection and its
            // IsAttachmentRequired is false; in every other case null is passed as the parent.
            var noteBook = selected.Count == 1 && selected[0] is Notebook { IsAttachmentRequired: false } notebook ? notebook : null;
            // Every new designation script starts with the same Id and Name; the label shown
            // afterwards comes from GetLabel on the record.
            var script = new DesignationScript(DataContext)
            {
                Id = "DL1",
                Name = "New Designation List"
            };
            await AddRecord(script, noteBook, null, caseContext);
            ViewModelContext.AppMessenger.Notify($"Added '{script.GetLabel()}'");
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Adds a new media script to the selected tree item.
    /// </summary>
    public async Task AddMediaScriptToSelected()
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return;
        try
        {
            var selected = await GetSelectedRecords<ICaseRecord>(false);
            // Same parent rule as for designation scripts: a single notebook whose
            // IsAttachmentRequired is false, otherwise null.
            var noteBook = selected.Count == 1 && selected[0] is Notebook { IsAttachmentRequired: false } notebook ? notebook : null;
            var script = new MediaScript(DataContext)
            {
                Id = "MS1",
                Name = "New Media Script"
            };
            await AddRecord(script, noteBook, null, caseContext);
            ViewModelContext.AppMessenger.Notify($"Added '{script.GetLabel()}'");
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Adds a new timeline script to the selected tree item.
    /// </summary>
    public async Task AddTimelineScriptToSelected()
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return;
        try
        {
            var selected = await GetSelectedRecords<ICaseRecord>(false);
            // Same parent rule as the other Add*Script commands.
            var noteBook = selected.Count == 1 && selected[0] is Notebook { IsAttachmentRequired: false } notebook ? notebook : null;
            var script = new TimelineScript(DataContext)
            {
                Id = "TL1",
                Name = "New Timeline"
            };
            await AddRecord(script, noteBook, null, caseContext);
            ViewModelContext.AppMessenger.Notify($"Added '{script.GetLabel()}'");
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Adds the selected designation collection to the designation script.
    /// </summary>
    public async Task AddDesignationsToSelected()
    {
        // Each selected record is mapped through Record.GetAttachmentOrSelf and kept only if the
        // result is an IScriptRecord.
        var selected = SelectedRecords
            .Select(a => Record.GetAttachmentOrSelf(a) as IScriptRecord)
            .WhereNotNull()
            .ToReadOnly();
        if (selected.Count != 1)
            return;
        // ChildCount is passed as the insert index, so with three existing children the index is
        // 3, one past the last child.
        await AddMediaInternal(selected[0], selected[0].ChildCount, AddMediaBy.Designation);
    }

    /// <summary>
    /// Adds the selected clip collection to the media script or segment.
    /// </summary>
    public async Task AddClipsToSelected()
    {
        // Keeps only records whose mapped form is an AudiovisualSegment or a MediaScript; the
        // null-forgiving operator assumes GetAttachmentOrSelf returns a record for each selected
        // item.
        var selected = SelectedRecords
            .Select(a => Record.GetAttachmentOrSelf(a)!)
            .Where(a => a.IsOfAnyType<AudiovisualSegment>() || a.IsOfAnyType<MediaScript>())
            .ToReadOnly<IParentRecord>();
        if (selected.Count != 1)
            return;
        if (!selected[0].IsOfAnyType<AudiovisualSegment, MediaScript>())
            return;
        await AddMediaInternal(selected[0], selected[0].ChildCount, AddMediaBy.Clip);
    }

    /// <summary>
    /// Adds the selected notebook to the media script or segment.
    /// </summary>
    public async Task AddMediaIdsToSelected()
    {
        var selected = SelectedRecords.ToReadOnlyWhereOfType<IParentRecord>();
        if (selected.Count != 1)
            return;
        var target = selected[0];
        // A media notebook whose Attachment is a parent record is replaced by that attachment, so
        // the media goes under the attached record instead.
        if (target is Notebook { IsMedia: true } notebook && notebook.Attachment is IParentRecord attachment)
            target = attachment;
        // After that redirection the target must be a Notebook or a MediaScript.
        if (!target.IsOfAnyType<Notebook, MediaScript>())
            return;
        await AddMediaInternal(target, target.ChildCount, AddMediaBy.MediaId);
    }

    /// <summary>
    /// Adds a new designation at the selected tree item.
    /// </summary>
    /// <param name="after">True to insert after the selected tree item.</param>
    public async Task InsertDesignationsAtSelected(bool after)
    {
        // Any scene record qualifies here, unlike InsertClipsAtSelected, which accepts only media
        // and timeline scenes.
        var selected = SelectedRecords.ToReadOnlyWhereOfType<ISceneRecord>();
        if (selected.Count != 1)
            return;
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return;
        try
        {
            // Example: a selected scene at child index 2 gives index 2 to insert before it, or 3
            // when after is true.
            var index = await caseContext.Repository.Read(_ => selected[0].GetChildIndex(_));
            if (after)
                index++;
            // The target is the selected scene's Parent, so the new media becomes a sibling of the
            // scene.
            await AddMediaInternal(selected[0].Parent, index, AddMediaBy.Designation);
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Adds a new clip at the selected tree item.
    /// </summary>
    /// <param name="after">True to insert after the selected tree item.</param>
    public async Task InsertClipsAtSelected(bool after)
    {
        // Only MediaScene and TimelineScene records are accepted as insertion anchors for clips.
        var selected = SelectedRecords
            .Where(r => r is MediaScene or TimelineScene)
            .ToReadOnly<ISceneRecord>();
        if (selected.Count != 1)
            return;
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return;
        try
        {
            var index = await caseContext.Repository.Read(_ => selected[0].GetChildIndex(_));
            if (after)
                index++;
            await AddMediaInternal(selected[0].Parent, index, AddMediaBy.Clip);
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Adds new media at the selected tree item.
    /// </summary>
    /// <param name="after">True to insert after the selected tree item.</param>
    public async Task InsertMediaIdsAtSelected(bool after)
    {
        var selected = SelectedRecords.ToReadOnlyWhereOfType<IChildRecord>();
        if (selected.Count != 1)
            return;
        // The anchor must be a Notebook, MediaScene or TimelineScene.
        if (!selected[0].IsOfAnyType<Notebook, MediaScene, TimelineScene>())
            return;
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return;
        try
        {
            var index = await caseContext.Repository.Read(_ => selected[0].GetChildIndex(_));
            if (after)
                index++;
            // The new media is inserted into the anchor's parent at the computed index.
            await AddMediaInternal(selected[0].Parent, index, AddMediaBy.MediaId);
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Edits the selected clip.
    /// </summary>
    public async Task EditSelectedClip()
    {
        var selected = SelectedRecords.ToReadOnlyWhereOfType<Clip>();
        if (selected.Count != 1) return;
        // A clip without a parent is not edited.
        var target = selected[0].Parent;
        if (target is null) return;
        // The clip serves both as the record being edited and as the tree item whose position is
        // looked up.
        await EditMediaInternal(selected[0], target, selected[0], AddMediaBy.Clip);
    }

    /// <summary>
    /// Edits the selected designation.
    /// </summary>
    public async Task EditSelectedDesignation()
    {
        var selected = SelectedRecords.ToReadOnlyWhereOfType<DesignationScene>();
        if (selected.Count != 1) return;
        // The designation comes from the scene's Attachment, while the scene itself is the tree
        // item whose index is read.
        var designation = selected[0].Attachment as Designation;
        var target = selected[0].Parent;
        if (designation is null || target is null) return;
        await EditMediaInternal(designation, target, selected[0], AddMediaBy.Designation);
    }

    /// <summary>
    /// Opens the media dialog preloaded with the record to edit, its parent and its position among
    /// the parent's children.
    /// </summary>
    private async Task EditMediaInternal(IClipRecord record, IParentRecord target, IChildRecord treeItem, AddMediaBy by)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return;
        try
        {
            var i = await caseContext.Repository.Read(_ => treeItem.GetChildIndex(_));
            var model = _addMediaModelFactory.Invoke(caseContext);
            model.EditRecord = record;
            model.TargetRecord = target;
            // A negative child index, such as -1, is clamped to 0 before it reaches the model.
            model.TargetChildIndex = Math.Max(i, 0);
            model.SourceType = by;
            await model.ShowDialog();
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Opens the media dialog for adding new items under target at index; unlike EditMediaInternal
    /// it sets no EditRecord on the model.
    /// </summary>
    private async Task AddMediaInternal(IParentRecord target, int index, AddMediaBy by)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return;
        try
        {
            var model = _addMediaModelFactory.Invoke(caseContext);
            model.TargetRecord = target;
            model.TargetChildIndex = index;
            model.SourceType = by;
            await model.ShowDialog();
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Adds a new notebook to the selected tree item.
    /// </summary>
    /// <param name="after">True to insert after the selected tree item.</param>
    public async Task InsertNotebookAtSelected(bool after)
    {
        var notebooks = SelectedRecords.ToReadOnlyWhereOfType<Notebook>();
        if (notebooks.Count != 1)
            return;
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return;
        try
        {
            // A notebook with no parent is a root notebook, and those are ordered by DisplayOrder
            // instead of by a child index.
            var isRootNotebook = notebooks[0].Parent is null;
            var notebook = new Notebook(DataContext) { Name = "New Notebook" };
            var allRootNotebooks = new List<Notebook>();
            if (isRootNotebook)
            {
                // Root items need to take spots into account
                var range = new RecordRange(new NotebookParentKeyFilter(0))
                {
                    Order = RecordOrder.ByDisplayOrder()
                };
                // Loads every root notebook, filtered by parent key 0, sorted by display order, so
                // their positions can be recomputed.
                var rootNotebooks = await caseContext.Repository.Read(_ => _.Select<Notebook>(range));
                allRootNotebooks.AddRange(rootNotebooks);
                // Looks up the match by equivalence instead of by reference, because the list
                // holds instances read from the repository.
                var indexOfSelected = allRootNotebooks.IndexOfEquivalent(notebooks[0]);
                if (indexOfSelected >= 0)
                {
                    if (after)
                        indexOfSelected++;
                    // Example: roots A, B, C with B selected give index 1, or 2 when after is
                    // true, which yields A, B, New, C.
                    allRootNotebooks.Insert(indexOfSelected, notebook);
                    // If AddRecord fails, the command returns before any display orders are
                    // rewritten and before the notification; finally still releases the hold.
                    if (!await AddRecord(notebook, null, null, caseContext))
                        return;
                    // because the repository clones our records,
                    // we add in order, then update display orders
                    var i = 1;
                    // Renumbers from 1 in list order; for A, B, New, C this gives 1, 2, 3, 4.
                    foreach (var child in allRootNotebooks)
                        child.DisplayOrder = i++;
                    // Writes all the renumbered root notebooks back in a single Update call.
                    await caseContext.Repository.Write(_ => _.Update(allRootNotebooks.AsReadOnlyArray()));
                }
            }
            else
            {
                // A nested notebook is placed by its child index within the selected notebook's
                // parent.
                var nextIndex = await caseContext.Repository.Read(_ => notebooks[0].GetChildIndex(_));
                if (after)
                    nextIndex++;
                // A failed add returns before the notification.
                if (!await AddRecord(notebook, notebooks[0].Parent, nextIndex, caseContext))
                    return;
            }
            ViewModelContext.AppMessenger.Notify($"Added '{notebook.GetLabel()}'");
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Adds a new designation script to the selected tree item.
    /// </summary>
    /// <param name="after">True to insert after the selected tree item.</param>
    public async Task InsertDesignationScriptAtSelected(bool after)
    {
        var notebooks = SelectedRecords.ToReadOnlyWhereOfType<Notebook>();
        // Root notebooks are rejected here because the new script is placed under the selected
        // notebook's parent.
        if (notebooks.Count != 1 || notebooks[0].Parent is null)
            return;
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return;
        try
        {
            // Gives the selected notebook's position among its siblings, plus one when inserting
            // after it.
            var nextIndex = await caseContext.Repository.Read(_ => notebooks[0].GetChildIndex(_));
            if (after)
                nextIndex++;
            var record = new DesignationScript(DataContext)
            {
                Id = "DL1",
                Name = "New Designation List"
            };
            // The new designation script becomes a sibling of the selected notebook at the
            // computed index.
            await AddRecord(record, notebooks[0].Parent, nextIndex, caseContext);
            ViewModelContext.AppMessenger.Notify($"Added '{record.GetLabel()}'");
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Adds a new media script to the selected tree item.
    /// </summary>
    /// <param name="after">True to insert after the selected tree item.</param>
    public async Task InsertMediaScriptAtSelected(bool after)
    {
        var notebooks = SelectedRecords.ToReadOnlyWhereOfType<Notebook>();
        if (notebooks.Count != 1 || notebooks[0].Parent is null)
            return;
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return;
        try
        {
            // Computes the sibling position as in InsertDesignationScriptAtSelected.
            var nextIndex = await caseContext.Repository.Read(_ => notebooks[0].GetChildIndex(_));
            if (after)
                nextIndex++;
            var record = new MediaScript(DataContext)
            {
                Id = "MS1",
                Name = "New Media Script"
            };
            // The new media script is added under the selected notebook's parent at that index.
            await AddRecord(record, notebooks[0].Parent, nextIndex, caseContext);
            ViewModelContext.AppMessenger.Notify($"Added '{record.GetLabel()}'");
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Adds a new timeline script to the selected tree item.
    /// </summary>
    /// <param name="after">True to insert after the selected tree item.</param>
    public async Task InsertTimelineScriptAtSelected(bool after)
    {
        var notebooks = SelectedRecords.ToReadOnlyWhereOfType<Notebook>();
        if (notebooks.Count != 1 || notebooks[0].Parent is null)
            return;
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return;
        try
        {
            // Computes the sibling position as in the other Insert*Script commands.
            var nextIndex = await caseContext.Repository.Read(_ => notebooks[0].GetChildIndex(_));
            if (after)
                nextIndex++;
            var record = new TimelineScript(DataContext)
            {
                Id = "TL1",
                Name = "New Timeline"
            };
            // The new timeline script is added under the selected notebook's parent at that index.
            await AddRecord(record, notebooks[0].Parent, nextIndex, caseContext);
            ViewModelContext.AppMessenger.Notify($"Added '{record.GetLabel()}'");
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Adds the selected tree item into a new notebook.
    /// </summary>
    public async Task AddSelectedToNewNotebook()
    {
        // This command takes its hold through ViewModelContext.Case rather than
        // OblaRoContext.Case.
        if (!ViewModelContext.Case.TryHold(out var caseContext))
            return;
        try
        {
            var notebook = new Notebook(DataContext) { Name = "New Notebook" };
            // The new notebook is added with no parent and no index; if that fails, nothing is
            // moved into it.
            if (!await AddRecord(notebook, null, null, caseContext))
                return;
            // The selected items are added to the new notebook while this command's hold is still
            // open, and AddSelectedToNotebook takes its own hold as well.
            await AddSelectedToNotebook(notebook);
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Adds the selected tree item into an existing notebook.
    /// </summary>
    public Task AddSelectedToNotebook(Notebook notebook)
    {
        // The work runs on the thread pool, and the returned task stands for that work.
        return TaskHelper.InvokeOnThreadPool(async () =>
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return;
            try
            {
                // Each selected descendant is kept as an IMediaRecord if it is one, otherwise as a
                // Notebook, and any other item is dropped.
                var selected = Target.TreeItems.SelectedDescendants
                                     .Select(d => (ICaseRecord?)(d.Item as IMediaRecord) ?? d.Item as Notebook)
                                     .WhereNotNull()
                                     .ToReadOnly();
                // All kept records are inserted into the notebook in one repository write.
                await caseContext.Repository.Write(_ => _.InsertNotebooks(selected, notebook));
                // Humanizer's ToQuantity pluralises the word, so a count of 1 gives "1 item" and a
                // count of 3 gives "3 items".
                ViewModelContext.AppMessenger.Notify($"Added {"item".ToQuantity(selected.Count)} to '{notebook.Name}'.");
            }
            finally
            {
                caseContext?.Dispose();
            }
        });
    }
}
