using System.Collections.Immutable;

namespace OblaRo.Data;

/// <summary>
/// Extension methods for <see cref="IRepositoryReadWriteContext"/> and <see cref="IRepository"/> that
/// provide insert, update, save, and scoped read/write convenience operations.
/// </summary>
public static class RepositoryExtensions
{
    /// <summary>
    /// Inserts a single record into the repository writing to the database.
    /// </summary>
    /// <param name="repo">The repository context.</param>
    /// <param name="record">The record to insert.</param>
    /// <returns>A task that completes when the insert is done.</returns>
    public static Task Insert(this IRepositoryReadWriteContext repo, IRecord record)
    {
        return repo.Insert([record]);
    }

    /// <summary>
    /// Updates a single record into the repository writing to the database.
    /// </summary>
    /// <param name="repo">The repository context.</param>
    /// <param name="record">The record to update.</param>
    /// <returns>A task that completes when the update is done.</returns>
    public static Task Update(this IRepositoryReadWriteContext repo, IRecord record)
    {
        return repo.Update([record]);
    }

    /// <summary>
    /// Saves a single record into the repository writing to the database.
    /// </summary>
    /// <param name="repo">The repository context.</param>
    /// <param name="record">The record to save (insert or update as appropriate).</param>
    /// <returns>A task that completes when the save is done.</returns>
    public static Task Save(this IRepositoryReadWriteContext repo, IRecord record)
    {
        return repo.Save([record]);
    }

    /// <summary>
    /// Deletes a single record from the repository writing to the database.
    /// </summary>
    /// <param name="repo">The repository context.</param>
    /// <param name="record">The record to delete.</param>
    /// <returns>A task that completes when the delete is done.</returns>
    public static Task Delete(this IRepositoryReadWriteContext repo, IRecord record)
    {
        // The cast makes the call bind to the Delete overload declared on IRepositoryWriteContext
        // for the one-element collection.
        return ((IRepositoryWriteContext)repo).Delete([record]);
    }

    /// <summary>
    /// Gets a read only data context to access records in the case and configuration databases.
    /// </summary>
    /// <param name="repo">The repository.</param>
    /// <param name="token">A cancellation token.</param>
    /// <returns>A read only data context.</returns>
    public static Task<IRepositoryReadContext> OpenRead(this IRepository repo, CancellationToken token)
    {
        return repo.OpenRead(false, token);
    }

    /// <summary>
    /// Gets a read only data context to access records in the case and configuration databases,
    /// and invokes an async action while the context is open.
    /// </summary>
    /// <param name="repo">The repository.</param>
    /// <param name="asyncAction">An async action to invoke while the context is open.</param>
    /// <param name="token">An optional cancellation token.</param>
    /// <returns>A task that completes when the action is done.</returns>
    public static async Task Read(this IRepository repo, Func<IRepositoryReadContext, Task> asyncAction, CancellationToken token = default)
    {
        // The context is disposed when the action finishes or throws.
        using var r = await repo.OpenRead(token);

        await asyncAction(r);
    }

    /// <summary>
    /// Gets a read only data context to access records in the case and configuration databases,
    /// and invokes an async action while the context is open.
    /// </summary>
    /// <typeparam name="T">The return type of the func.</typeparam>
    /// <param name="repo">The repository.</param>
    /// <param name="asyncFunc">An async func to invoke while the context is open.</param>
    /// <param name="token">An optional cancellation token.</param>
    /// <returns>The result of the func.</returns>
    public static async Task<T> Read<T>(this IRepository repo, Func<IRepositoryReadContext, Task<T>> asyncFunc, CancellationToken token = default)
    {
        using var r = await repo.OpenRead(token);

        return await asyncFunc(r);
    }

    /// <summary>
    /// Gets a read/write data context to access records in the case and configuration databases,
    /// and invokes an async action while the context is open.
    /// </summary>
    /// <param name="repo">The repository.</param>
    /// <param name="asyncAction">An async action to invoke while the context is open.</param>
    /// <param name="token">An optional cancellation token.</param>
    /// <returns>A task that completes when the action is done.</returns>
    public static Task Write(this IRepository repo, Func<IRepositoryReadWriteContext, Task> asyncAction, CancellationToken token = default)
    {
        // Public writes always commit. The commit only runs if the action completes without
        // throwing.
        return repo.WriteInternal(asyncAction, true, token);
    }

    /// <summary>
    /// Gets a read/write data context to access records in the case and configuration databases,
    /// and invokes an async action while the context is open.
    /// </summary>
    /// <typeparam name="T">The return type of the func.</typeparam>
    /// <param name="repo">The repository.</param>
    /// <param name="asyncFunc">An async func to invoke while the context is open.</param>
    /// <param name="token">An optional cancellation token.</param>
    /// <returns>The result of the func.</returns>
    public static Task<T> Write<T>(this IRepository repo, Func<IRepositoryReadWriteContext, Task<T>> asyncFunc, CancellationToken token = default)
    {
        return repo.WriteInternal(asyncFunc, true, token);
    }

    /// <summary>
    /// Gets a read/write data context to access records in the case and configuration databases,
    /// and invokes an async action while the context is open.
    /// </summary>
    /// <param name="repo">The repository.</param>
    /// <param name="asyncAction">An async action to invoke while the context is open.</param>
    /// <param name="commit">Whether to commit changes after the action completes.</param>
    /// <param name="token">An optional cancellation token.</param>
    private static async Task WriteInternal(this IRepository repo, Func<IRepositoryReadWriteContext, Task> asyncAction, bool commit, CancellationToken token = default)
    {
        using var r = await repo.OpenReadWrite(token);

        // If the action throws, CommitChanges is skipped and the context is disposed without
        // committing.
        await asyncAction(r);

        if (commit)
        {
            await r.CommitChanges();
        }
    }

    /// <summary>
    /// Gets a read/write data context to access records in the case and configuration databases,
    /// and invokes an async action while the context is open.
    /// </summary>
    /// <typeparam name="T">The return type of the func.</typeparam>
    /// <param name="repo">The repository.</param>
    /// <param name="asyncFunc">An async func to invoke while the context is open.</param>
    /// <param name="commit">Whether to commit changes after the func completes.</param>
    /// <param name="token">An optional cancellation token.</param>
    /// <returns>The result of the func.</returns>
    private static async Task<T> WriteInternal<T>(this IRepository repo, Func<IRepositoryReadWriteContext, Task<T>> asyncFunc, bool commit, CancellationToken token = default)
    {
        using var r = await repo.OpenReadWrite(token);

        var ret = await asyncFunc(r);

        if (commit)
        {
            // The result is returned only after the commit succeeds. A failed commit surfaces as
            // an exception instead of a value.
            await r.CommitChanges();
        }

        return ret;
    }

    /// <summary>
    /// Inserts a child record at an index within the parent's children.
    /// </summary>
    /// <param name="repo">The repository context.</param>
    /// <param name="parent">The parent record.</param>
    /// <param name="index">The index to insert at; beyond range or less than zero inserts at end.</param>
    /// <param name="child">The child record to insert.</param>
    /// <returns>A task that completes when the insert is done.</returns>
    /// <exception cref="InvalidOperationException">Thrown when <paramref name="parent"/> cannot have <paramref name="child"/> as a child.</exception>
    public static async Task InsertChild(this IRepositoryReadWriteContext repo, IParentRecord parent, int index, IChildRecord child)
    {
        // InsertChildren does not run this check, so only single-child inserts are validated here.
        if (!parent.CanHaveChild(child))
        {
            throw new InvalidOperationException();
        }

        await repo.InsertChildren(parent, index, [child]);
    }

    /// <summary>
    /// Inserts children at an index within the parent's children.
    /// </summary>
    /// <param name="repo">The repository context.</param>
    /// <param name="parent">The parent record.</param>
    /// <param name="index">The index to insert at.</param>
    /// <param name="children">The children to insert.</param>
    /// <returns>A task that completes when the insert is done.</returns>
    public static async Task InsertChildren(this IRepositoryReadWriteContext repo, IParentRecord parent, int index, IReadOnlyArray<IChildRecord> children)
    {
        // Change notifications stay suspended across every await below and resume when the scope
        // is disposed.
        using var sus = parent.BeginNotifySuspensionScope();

        // Children must be loaded before clamping, so the index is bounded by the real child list.
        await parent.LoadChildren(repo);

        // Negative means append. With 3 children, -1 gives 3, 10 gives 3, and 1 stays 1.
        index = index < 0 ? parent.ChildCount : index.Constrain(0, parent.ChildCount);

        parent.Children.InsertRange(index, children);

        foreach (var c in children)
        {
            // Only a null name is replaced. An empty name is kept as is.
            if (c.Name == null)
            {
                c.SetDefaultName();
            }
        }

        var updates = parent.Children.ReassignDisplayOrder();

        // New children are written by the Insert below, so they are removed from the update set.
        updates = updates.Except(children).ToReadOnly();

        // The parent is updated first, then the new children are inserted, then the renumbered
        // siblings are updated.
        await repo.Update(parent);
        await repo.Insert(children);
        await repo.Update(updates);
    }

    /// <summary>
    /// Inserts clones of the specified media records into their parent's children.
    /// </summary>
    /// <param name="repo">The repository context.</param>
    /// <param name="media">The media records to clone and insert.</param>
    /// <returns>A task whose result contains the newly inserted clone records.</returns>
    public static async Task<IReadOnlyArray<IMediaRecord>> InsertClones(this IRepositoryReadWriteContext repo, IReadOnlyArray<IMediaRecord> media)
    {
        var returns = new List<IMediaRecord>();
        var clones = new List<IRecord>();
        var parents = new List<IRecord>();

        foreach (var m in media)
        {
            var clone = (IMediaRecord)m.Clone(true, true);

            // A clone of media without a parent is not attached anywhere, and no parent update is
            // queued for it.
            if (m is IChildRecord child && child.HasParent)
            {
                // If the parent of the clone is a media record, reset the barcode and display order to 0
                if (child.Parent is IParentMediaRecord)
                {
                    if (clone is IChildMediaRecord cmr)
                    {
                        // A clone under a media parent starts with barcode 0 and display order 0.
                        cmr.BarcodeId = 0;
                        cmr.DisplayOrder = 0;
                    }
                }

                // add to parent's children
                child.Parent.Children.Add(clone);

                // add parent to list of parents to update
                parents.Add(child.Parent);
            }

            // add clone to list of clones to insert
            clones.Add(clone);

            if (m is IHasLimit hl)
            {
                // The limit is cloned as its own record and inserted alongside the clone. The cast
                // throws if the limit is not a Limit.
                var rl = (Limit)((IRecord)hl.Limit).Clone(true, true);
                ((IHasLimit)clone).Limit = rl;
                clones.Add(rl);
            }

            // Only the direct children of m are cloned here. They replace the clone's children and
            // are renumbered.
            if (m is IParentRecord p && m.HasChildren)
            {
                await p.LoadChildren(repo);

                var c = p.Children.ReadOnly.SelectToReadOnly(l => (IRecord)l.Clone(true, true));

                // add clones to clone's children
                var cp = (IParentRecord)clone;

                cp.Children.SetItems(c);
                cp.Children.ReassignDisplayOrder();

                clones.AddRange(c);
                // The clone is queued for update so its new child list is written after the
                // insert.
                parents.Add(clone);
            }

            // The result holds only top-level clones, not their limits or child clones.
            returns.Add(clone);
        }

        // insert clones
        await repo.Insert(clones.AsReadOnlyArray());

        // update parents
        await repo.Update(parents.AsReadOnlyArray());

        return returns.AsReadOnlyArray();
    }

    /// <summary>
    /// Inserts notebooks as root-level records (parent id 0), reassigning display order.
    /// </summary>
    /// <param name="repo">The repository context.</param>
    /// <param name="index">The index to insert at; beyond range or less than zero inserts at end.</param>
    /// <param name="notebooks">The notebooks to insert; all must have parent id 0.</param>
    /// <returns>A task that completes when the insert is done.</returns>
    public static async Task InsertRootNotebooks(this IRepositoryReadWriteContext repo, int index, IReadOnlyArray<Notebook> notebooks)
    {
        var rcs = repo.GetSource<Notebook>();

        foreach (var m in notebooks)
        {
            // Every notebook must be root level (parent id 0) before anything is read or written.
            Guard.AreEqual(m.ParentId, 0);
        }

        var orderRange = new RecordRange
        {
            Filter = rcs.GetDefaultFilter(),
            Order = rcs.GetDefaultOrder()
        };

        var rr = await repo.Select<Notebook>(orderRange);

        // A list with no owner is used only to order the existing root notebooks together with the
        // new ones.
        var children = new ChildRecordList<Notebook, Notebook>(null);

        children.SetItems(rr);

        // Same clamp as InsertChildren. With 4 roots, -1 or 9 gives 4.
        index = index < 0 ? children.Count : index.Constrain(0, children.Count);

        children.InsertRange(index, notebooks);

        var reordered = children.ReassignDisplayOrder();

        var arr = new RecordList<Notebook>();

        arr.AddRange(notebooks);
        arr.AddRange(reordered);

        // New notebooks are inserted before the renumbered existing roots are updated.
        await repo.Insert(notebooks);
        await repo.Update(reordered);
    }

    /// <summary>
    /// Inserts notebooks at the end as root-level records (parent id 0), reassigning display order.
    /// </summary>
    /// <param name="repo">The repository context.</param>
    /// <param name="notebooks">The notebooks to insert; all must have parent id 0.</param>
    /// <returns>A task that completes when the insert is done.</returns>
    public static Task InsertRootNotebooks(this IRepositoryReadWriteContext repo, IReadOnlyArray<Notebook> notebooks)
    {
        // -1 appends after the existing roots.
        return repo.InsertRootNotebooks(-1, notebooks);
    }

    /// <summary>
    /// Inserts a single notebook at the end as a root-level record (parent id 0), reassigning display order.
    /// </summary>
    /// <param name="repo">The repository context.</param>
    /// <param name="notebook">The notebook to insert; must have parent id 0.</param>
    /// <returns>A task that completes when the insert is done.</returns>
    public static Task InsertRootNotebook(this IRepositoryReadWriteContext repo, Notebook notebook)
    {
        return repo.InsertRootNotebooks(-1, [notebook]);
    }

    /// <summary>
    /// Inserts clones of the specified notebooks into their parent notebook's children.
    /// </summary>
    /// <param name="repo">The repository context.</param>
    /// <param name="notebooks">The notebooks to clone and insert.</param>
    /// <param name="parentOfClones">The parent notebook to attach the clones to; null inserts them as root notebooks.</param>
    /// <param name="status">Optional <see cref="IExecutionStatus"/> for progress and cancellation during this operation.</param>
    /// <param name="atIndex">The index to insert at; beyond end inserts at end.</param>
    /// <returns>A task whose result contains the newly inserted clone records.</returns>
    public static async Task<IReadOnlyArray<Notebook>> InsertClones(this IRepositoryReadWriteContext repo, IReadOnlyArray<Notebook> notebooks, Notebook? parentOfClones, int? atIndex, IExecutionStatus? status = null)
    {
        status ??= ExecutionStatus.None;

        // The target parent plus its ancestors. This is empty when the clones go to the root.
        var parentAncestors = parentOfClones?.FindRelations<Notebook>(RelationScope.CurrentAndAncestors) ?? ReadOnlyArray<Notebook>.Empty;

        // Dropping the target and its ancestors means a notebook is never copied into itself or
        // below itself.
        notebooks = notebooks.Where(n => !parentAncestors.ContainsEquivalent(n)).ToReadOnly();

        var clones = notebooks.SelectToReadOnly(n => n.Clone(true, false));

        foreach (var clone in clones)
        {
            clone.IsTargetNotebook = false;
        }

        if (parentOfClones != null)
        {
            foreach (var c in clones)
            {
                // Clones start with no children. The loop below adds their child clones.
                c.ChildCount = 0;
            }

            // A null index appends after the existing children.
            var index = atIndex ?? parentOfClones.ChildCount;

            await repo.InsertChildren(parentOfClones, index, clones);
        }
        else
        {
            foreach (var c in clones)
            {
                // Clones are detached from their source parent so the root insert's parent id 0
                // check holds.
                c.ParentId = 0;
                c.Parent = null;
            }

            await repo.InsertRootNotebooks(atIndex ?? -1, clones);
        }

        // Each notebook gets an equal share of progress, e.g. 4 notebooks give 0.25 each. With 0
        // notebooks the value is unused because the loop does not run.
        var eachPercent = 1f / notebooks.Count;

        for (var i = 0; i < notebooks.Count; ++i)
        {
            var n = notebooks[i];

            // Children of notebooks that require an attachment are not cloned.
            if (!n.IsAttachmentRequired && n.ChildCount > 0)
            {
                await n.LoadChildren(repo);

                var eachTask = status.ToRange(eachPercent);

                // clones[i] pairs with notebooks[i] because both come from the same filtered
                // sequence. Children go in at index 0 of an empty clone, so they keep their order.
                await repo.InsertClones(n.Children.ReadOnly, clones[i], 0, eachTask);
            }

            // Progress counts completed top-level notebooks.
            status.SetPercentComplete(i + 1, notebooks.Count);
        }

        return clones;
    }

    /// <summary>
    /// Inserts notebooks from content into a parent notebook's children at an optional index.
    /// </summary>
    /// <param name="repo">The repository context.</param>
    /// <param name="content">The cases or media to insert as notebooks; media are wrapped in notebooks.</param>
    /// <param name="parent">The parent notebook to attach the new notebooks to. Must not be null.</param>
    /// <param name="atIndex">The index to insert at; beyond end inserts at end.</param>
    /// <param name="status">Optional <see cref="IExecutionStatus"/> for progress and cancellation during this operation.</param>
    /// <returns>A task whose result contains the newly inserted notebook records.</returns>
    public static async Task<IReadOnlyArray<Notebook>> InsertNotebooks(this IRepositoryReadWriteContext repo, IReadOnlyArray<ICaseRecord> content, Notebook parent, int? atIndex = default, IExecutionStatus? status = null)
    {
        Guard.IsNotNull(parent);

        var inserted = new List<Notebook>();

        using var sus = parent.BeginNotifySuspensionScope(true);

        await parent.LoadChildren(repo);

        // Unlike InsertChildren, a negative index clamps to 0 here. With 5 children, -2 gives 0
        // and 9 gives 5.
        var insertIndex = (atIndex ?? parent.ChildCount).Constrain(0, parent.ChildCount);

        foreach (var m in content)
        {
            // Cancellation is checked between items. Items already saved stay in this context.
            status?.ThrowIfCancellationRequested();

            // Media, or a notebook holding an attachment, is wrapped in a new notebook that
            // references the same attachment.
            var attachment = m as IMediaRecord ?? (m as Notebook)?.Attachment;

            if (attachment != null)
            {
                // is media
                var nb = parent.CreateChild();

                nb.Attachment = attachment;

                nb.Parent = parent;
                nb.ParentId = parent.AutoId;

                // The new notebook is saved before it joins the parent's children and the parent
                // is saved.
                await repo.Save(nb);

                parent.Children.Insert(insertIndex, nb);

                await repo.Save(parent);

                inserted.Add(nb);

                insertIndex++;
            }
            else if (m is Notebook n && n.Attachment == null)
            {
                // is notebook

                var clones = await repo.InsertClones([n], parent, insertIndex);

                inserted.AddRange(clones);

                // insertIndex advances by the notebooks each content item adds, so new notebooks
                // follow the order of content.
                insertIndex += clones.Count;
            }
        }

        return inserted.AsReadOnlyArray();
    }
}
