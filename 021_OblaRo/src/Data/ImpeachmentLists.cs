using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Finds hidden lists that a delete leaves behind, as a side effect of deleting something else.
/// </summary>
/// <remarks>
/// <para>
/// Only lists whose <c>L1IsHidden</c> flag is set are considered. There are two cases, both
/// worked out from the set of ids being deleted:
/// <list type="bullet">
/// <item><description><em>Released</em>: a hidden list whose Notebooks are all being
/// deleted.</description></item>
/// <item><description><em>Emptied</em>: a hidden list whose Scenes are all being deleted, so
/// that it is left holding nothing.</description></item>
/// </list>
/// </para>
/// </remarks>
internal static class ImpeachmentLists {
    public static async Task<IReadOnlyArray<DatabaseId>> FindReleased(
        IReadOnlyList<DatabaseId> deleting,
        IRepositoryReadContext repo,
        CancellationToken token = default) {
        var notebookIds = deleting.Where(d => d.IsNotebook()).ToReadOnly();

        if (notebookIds.Count == 0) {
            return ReadOnlyArray<DatabaseId>.Empty;
        }

        var references = await repo.FindAttachmentDatabaseIds(notebookIds, token).ConfigureAwait(false);
        var listIds = new List<DatabaseId>();
        var designationIds = new List<DatabaseId>();

        foreach (var reference in references) {
            var id = reference.DatabaseId;

            if (id.IsMedia(MediaType.ListAttachment)) {
                listIds.Add(id);
            } else if (id.IsMedia(MediaType.SceneList)) {
                // A SceneList entry belongs to its parent list, so the parent is what gets
                // checked.
                listIds.Add(id.Parent);
            } else if (id.IsMedia(MediaType.SoundDesignation)) {
                designationIds.Add(id);
            }
        }

        if (designationIds.Count > 0) {
            var owners = await repo.FindDatabaseIdsHavingAttachments(designationIds.AsReadOnlyArray(), false, token).ConfigureAwait(false);
            // Designations reach a list only through the SceneList that owns them, so that entry's
            // parent is taken as the list.
            listIds.AddRange(owners.Where(h => h.IsMedia(MediaType.SceneList)).Select(h => h.Parent));
        }

        var hidden = await WhereHidden(listIds, repo).ConfigureAwait(false);

        // Returning early skips the per-list reads when no candidate is hidden.
        if (hidden.Count == 0) {
            return hidden;
        }

        var deletedNotebookKeys = notebookIds.Select(n => n.PrimaryKey).ToHashSet();
        var released = new List<DatabaseId>();

        foreach (var list in hidden) {
            // Each hidden list is read again because a list can also be held through its
            // designations' Notebooks, not only through the one being deleted.
            var (_, notebooks) = await ReadList(list, repo, token).ConfigureAwait(false);

            // A list with no Notebooks at all also counts as released, since All is true on an
            // empty set.
            if (notebooks.All(r => r.IsNotebook() && deletedNotebookKeys.Contains(r.PrimaryKey))) {
                released.Add(list);
            }
        }

        return released.AsReadOnlyArray();
    }

    public static async Task<EmptiedLists> FindEmptied(
        IReadOnlyList<DatabaseId> deleting,
        IRepositoryReadContext repo,
        CancellationToken token = default) {
        // A hash set makes the membership checks in the descendant loop cheap for large batches.
        var inSet = deleting.ToHashSet();

        // The deleted entries' current parents. Parents that are themselves being deleted are
        // left out, so only surviving hidden lists get probed for descendants.
        var hidden = await WhereHidden(
            deleting.Where(d => d.IsMedia(MediaType.SceneList)).Select(d => d.Parent).Where(l => !inSet.Contains(l)).ToReadOnly(),
            repo).ConfigureAwait(false);

        if (hidden.Count == 0) {
            return EmptiedLists.None;
        }

        var ids = new List<DatabaseId>();
        var orphaned = new List<DatabaseId>();

        foreach (var list in hidden) {
            var remaining = await repo.FindDescendantDatabaseIds(ReadOnlyArray.AsReadOnlyArrayOf<DatabaseId>(list), token).ConfigureAwait(false);

            // Any Scene that is not being deleted keeps the list from being emptied by this batch.
            if (remaining.Any(d => d.IsScene() && !inSet.Contains(d))) {
                continue;
            }

            var (designations, notebooks) = await ReadList(list, repo, token).ConfigureAwait(false);

            ids.Add(list);
            // The list's Notebooks are deleted with it, but only entries that really are Notebooks
            // are taken.
            ids.AddRange(notebooks.Where(r => r.IsNotebook()));

            // Designations are orphaned only when nothing at all holds the list; any surviving
            // Notebook keeps them owned.
            if (notebooks.Count == 0) {
                orphaned.AddRange(designations);
            }
        }

        return new EmptiedLists(ids.AsReadOnlyArray(), orphaned.AsReadOnlyArray());
    }

    /// <summary>
    /// Reduces <paramref name="listIds"/> to the distinct, non-empty ones whose <c>L1IsHidden</c>
    /// flag is set, keeping their original order.
    /// </summary>
    private static async Task<IReadOnlyArray<DatabaseId>> WhereHidden(IReadOnlyList<DatabaseId> listIds, IRepositoryReadContext repo) {
        // Empty ids are dropped so they never reach the primary-key filter.
        var distinct = listIds.Where(l => !l.IsEmpty).Distinct().ToReadOnly();

        if (distinct.Count == 0) {
            return ReadOnlyArray<DatabaseId>.Empty;
        }

        var filter = new RecordFilterList(RecordFilterCombineMethod.And) {
            new PrimaryKeyInFilter(distinct.Select(l => l.PrimaryKey).ToArray()),
            new L1IsHiddenFilter(true),
        };

        var hiddenKeys = await repo.SelectPrimaryKeys<IL1Media>(new RecordRange(filter)).ConfigureAwait(false);

        // Filtering the distinct input, rather than returning the keys, keeps the caller's order.
        return distinct.Where(l => hiddenKeys.Contains(l.PrimaryKey)).ToReadOnly();
    }

    /// <summary>
    /// Reads a list's designations and the Notebooks that hold attachments to the list or to
    /// those designations.
    /// </summary>
    private static async Task<(IReadOnlyArray<DatabaseId> Designations, IReadOnlyArray<DatabaseId> Notebooks)> ReadList(
        DatabaseId list,
        IRepositoryReadContext repo,
        CancellationToken token) {
        var attachments = await repo.FindOwnedAttachmentDatabaseIdsByScene(ReadOnlyArray.AsReadOnlyArrayOf<DatabaseId>(list), token).ConfigureAwait(false);

        var designations = attachments
            .Select(o => o.IsMedia(MediaType.MemoAttachment) ? o.Parent : o)
            .Where(o => o.IsMedia(MediaType.SoundDesignation))
            .Distinct()
            .ToReadOnly();

        // The list itself goes first, so Notebooks attached straight to it are found along with
        // those of its designations.
        var notebookOwners = new List<DatabaseId>(designations.Count + 1) { list };
        notebookOwners.AddRange(designations);

        var notebooks = (await repo.FindDatabaseIdsHavingAttachments(notebookOwners.AsReadOnlyArray(), true, token).ConfigureAwait(false))
            .Where(h => !h.IsMedia() || h[0] != list.PrimaryKey)
            .ToReadOnly();

        return (designations, notebooks);
    }
}

/// <summary>
/// The hidden lists a delete step leaves empty: the ids to soft-delete and the calculated
/// designations to clear.
/// </summary>
internal sealed record EmptiedLists(IReadOnlyArray<DatabaseId> Ids, IReadOnlyArray<DatabaseId> OrphanedDesignationIds) {
    public static EmptiedLists None { get; } = new(ReadOnlyArray<DatabaseId>.Empty, ReadOnlyArray<DatabaseId>.Empty);
}
