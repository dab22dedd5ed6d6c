/*
 * Tree view-model lists that turn selection requests into node selections, and a root node that
 * loads records for a tree. TreeItemViewModelList filters a requested selection by the tree's
 * selection mode and maps item selections to descendant nodes by equivalence. TreeRecordList
 * builds on it: it drops hidden L1 media, and it does type-to-select by prefix-matching labels of
 * expanded nodes. TreeRecordRootViewModel.Reload saves the selected items, clears and reloads the
 * children from the record source while holding the case, and then restores the selection by
 * equivalence. TreeSearchResultInfo only holds search result values.
 */
namespace OblaRo.ViewModels;

#region Using Directives

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels.MediaTrees;

#endregion

public class TreeItemViewModelList<TTreeNode, TItem>(
    ITreeItemViewModel owner)
    : TreeNodeList<TTreeNode, TItem>(owner), ITreeItemViewModelList
    where TTreeNode : class, ITreeItemViewModel
    where TItem : class, IEquivalence, IHierarchic {
    IReadOnlyArray<ITreeItemViewModel> ITreeItemViewModelList.SelectedDescendants => SelectedDescendants;

    /// <summary>
    /// Siblings mode keeps only nodes whose Parent is the same reference as the first node's
    /// parent. For example, with [a1, a2, b1] where a1 and a2 share parent A, the result is [a1,
    /// a2]. If the input is empty, parent is null and the result is empty.
    /// </summary>
    protected override IReadOnlyArray<TTreeNode> FilterSelection(IReadOnlyArray<TTreeNode> selected) {
        switch(TreeContext.SelectionMode) {
            case TreeSelectionMode.None:
                return ReadOnlyArray<TTreeNode>.Empty;
            case TreeSelectionMode.Single:
                return selected.FirstOrDefault().AsReadOnlyArrayOfWhereNotNull();
            case TreeSelectionMode.Siblings:
                var parent = selected.FirstOrDefault()?.Parent;
                return [.. selected.Where(s => s.Parent == parent)];
            case TreeSelectionMode.Any:
            default:
                return selected;
        }
    }

    /// <summary>
    /// If the list is empty, the selection is cleared. If the items are equivalent to the current
    /// selection, nothing is done, which avoids needless selection changes. If no descendant of
    /// Owner holds an equivalent item, the existing selection is kept rather than cleared.
    /// </summary>
    public void SetItemSelection(IReadOnlyArray<TItem> items) {
        /* Check if the current selection matches the items*/
        var selected = items;

        /* Clear the selection if nothing is set */
        if (selected.Count is 0) {
            ClearSelection();

            return;
        }

        var current = SelectedDescendants.Select(i => i.Item).WhereNotNull().ToReadOnly();

        if(selected.TryCheckSequenceEquivalence(current, true, out _)) {
            return;
        }

        // Matching uses ContainsEquivalent, not reference equality, so item instances that were
        // reloaded still map to their new nodes.
        var yieldedDescendants = Owner.FindDescendants<TTreeNode>(d => selected.ContainsEquivalent(d.Item));

        if(yieldedDescendants.Count is 0) {
            return;
        }

        SetSelection(yieldedDescendants);
    }

    protected override void RebuildChildNodes(IExecutionStatus status) {
        // Rebuilding is skipped during app shutdown, so the tree is not repopulated while it is
        // being torn down.
        if(TreeContext.IsAppShuttingDown) {
            return;
        }

        base.RebuildChildNodes(status);
    }

    /// <summary>
    /// The item argument is not used; the node comes from the context factory. The cast throws
    /// InvalidCastException if the factory returns another node type.
    /// </summary>
    protected override TTreeNode CreateChild(TItem item) => (TTreeNode) TreeContext.CreateNode();

    public ITreeContext TreeContext { get; } = owner.TreeContext;
}

public class TreeRecordList(ITreeRecordViewModel owner)
    : TreeItemViewModelList<ITreeRecordViewModel, ICaseRecord>(owner) {
    /// <summary>
    /// Hidden L1 media are filtered out before any node is created for them. Every other record
    /// passes through.
    /// </summary>
    public override bool TryAddItems(IReadOnlyArray<ICaseRecord> items) {
        items = [..items.Where(i => {
            if(i is IL1Media media) {
                return i is IL1Media l1Media && !l1Media.IsHidden;
            }

            return true;
        })];

        return base.TryAddItems(items);
    }

    /// <summary>
    /// Returns false only when type-to-select is off or Owner is null. In every other case it
    /// returns true, whether or not a node matched.
    /// </summary>
    public override bool SetSelection(string? searchText, CancellationToken token = default) {
        if (Owner?.TreeContext.FileManager.AppSettings.MediaBar.IsTypeToSelectEnabled is not true) {
            return false;
        }

        var currentSelection = SelectedDescendants.FirstOrDefault();

        /* If the search text matches the current selection, make sure it's the last one selected*/
        if (currentSelection is not null && TreeRecordList.Compare(searchText, currentSelection) is 0) {
            return true;
        }

        // Only expanded descendants are searched, so records inside collapsed branches cannot be
        // reached by typing.
        var nodes = ExpandedDescendants;

        // With no expanded nodes the range is 0 to -1, the loop does not run, and -1 leaves the
        // selection unchanged.
        var result = TreeRecordList.Find(nodes, searchText, 0, nodes.Count - 1);

        if (result >= 0) {
            var node = nodes[result];

            SetSelection([node], token);
            node.BringIntoView();
        }

        return true;
    }

    protected override IObservableList<ICaseRecord> CreateItemsList()
        => new RecordList<ICaseRecord>();

    /// <summary>
    /// A linear scan over the inclusive range that returns the first index whose Compare is 0, or
    /// -1 if there is none.
    /// </summary>
    private static int Find(IReadOnlyArray<ITreeRecordViewModel> nodes, string? searchText, int beginIndex, int endIndex) {
        for (var i = beginIndex; i <= endIndex; i++) {
            if (TreeRecordList.Compare(searchText, nodes[i]) is 0) {
                return i;
            }
        }

        return -1;
    }

    private static int FindFirstmostContiguousMatch(IReadOnlyArray<ITreeRecordViewModel> nodes, string searchText, int index) {
        if (index > 0 && TreeRecordList.Compare(searchText, nodes[index - 1]) is 0) {
            return TreeRecordList.FindFirstmostContiguousMatch(nodes, searchText, index - 1);
        }

        return index;
    }

    /// <summary>
    /// Returns 0 when searchText is a case-insensitive prefix of the node's label. For example,
    /// "ab" against "Abcd" compares two characters and gives 0. Blank search text gives 1 and an
    /// empty or shorter label gives -1, so neither case can match.
    /// </summary>
    private static int Compare(string? searchText, ITreeRecordViewModel node) {
        if (string.IsNullOrWhiteSpace(searchText)) {
            return 1;
        }

        var settings = node?.TreeContext.Settings;
        // The item label without its type name is used first, then DisplayName, then an empty
        // string.
        var nodeName = node?.Item?.GetLabel(settings, includeTypeName: false) ?? node?.DisplayName ?? string.Empty;

        if (string.IsNullOrWhiteSpace(nodeName)) {
            return -1;
        }

        if (nodeName.Length < searchText.Length) {
            return -1;
        }

        // Because of the check above, this is always searchText.Length.
        var length = Math.Min(searchText.Length, nodeName.Length);
        var result = string.Compare(searchText, 0, nodeName, 0, length, StringComparison.OrdinalIgnoreCase);

        /* Reverse the compare result for descending media */
        if (node.Item is IL1Media && !settings.IsL1SortAscending) {
            result = -result;
        }

        return result;
    }

    /// <summary>
    /// These members re-expose the base members with their record-specific types. Each cast throws
    /// if the base returns a different type.
    /// </summary>
    protected new RecordList<ICaseRecord> ItemsInternal => (RecordList<ICaseRecord>) base.ItemsInternal;

    public new IReadOnlyRecordList<ICaseRecord> Items => (IReadOnlyRecordList<ICaseRecord>) base.Items;

    public new ITreeRecordViewModel Owner => (ITreeRecordViewModel) base.Owner;
}


[ServiceRegistration(CreationPolicy.PerDependency, typeof(ITreeRecordRootViewModel))]
public class TreeRecordRootViewModel
    : TreeRecordViewModel,
    ITreeRecordRootViewModel {
    public TreeRecordRootViewModel(
        IRecordSource recordSource,
        Func<string, IFilesystemItem> filesystemItemFactory,
        IMediaProvider mediaProvider,
        ITranscriptToolkit transcriptToolkit,
        IPdfToolkit pdfToolkit,
        IDataContext dataContext,
        IMediaTreeContext mediaTreeContext,
        ITreeItemContext treeNodeContext)
        : base(filesystemItemFactory, mediaProvider, transcriptToolkit, pdfToolkit, dataContext, mediaTreeContext, treeNodeContext) {
        RecordSource = recordSource;
        // The root does not load itself automatically; Reload fills it.
        AutoLoadRoot = false;
    }

    public void RefreshSorter() {
        RefreshChildSorter();
    }

    protected override async Task Reload(IExecutionStatus status) {
        status.ThrowIfCancellationRequested();
        status.Message = $"Loading {TreeContext.DisplayName}...";

        // Selected items are captured before Clear, so the selection can be restored by
        // equivalence after the records are re-read.
        var selected = Children.SelectedDescendants.SelectToReadOnlyWhereNotNull(d => d.Item);

        Children.Clear();
        RefreshSorter();

        // If the case cannot be held, the method returns with the children already cleared.
        if(!ViewModelContext.Case.TryHold(out var caseContext)) {
            return;
        }

        try {
            status.ThrowIfCancellationRequested();

            // The repository read and the SetItems call each get a status range created with
            // 0.45f. The method then sets 0.95 before restoring the selection and 1 at the end.
            var loadStatus = status.ToRange(0.45f);

            // Script record types are read through FindScripts by media type. All other types use
            // Select with the source's default filter and order.
            if(typeof(IScriptRecord).IsAssignableFrom(RecordSource.RecordType)) {
                var mediaType = MediaRecord.GetMediaType(RecordSource.RecordType);
                var items = await caseContext.Repository.Read(r => r.FindScripts(mediaType, loadStatus));
                var subrangeStatus = status.ToRange(0.45f);

                Children.SetItems((IReadOnlyArray<ICaseRecord>) items, subrangeStatus);
            } else {
                var range = new RecordRange() {
                    Filter = RecordSource.GetDefaultFilter(),
                    Order = RecordSource.GetDefaultOrder(),
                    IsLongRunning = true
                };

                var items = (await caseContext.Repository.Read(r => r.Select(RecordSource, range, loadStatus)))
                    .ToReadOnly<ICaseRecord>();

                var subrangeStatus = status.ToRange(0.45f);

                Children.SetItems(items, subrangeStatus);
            }

            status.PercentComplete = 0.95f;
            Children.SetItemSelection(selected);
            status.PercentComplete = 1f;
            status.Message = string.Empty;
        } finally {
            // The held case context is released even when cancellation or a read failure throws.
            caseContext?.Dispose();
        }
    }

    public bool IsDropAllowedInRoot { get; set; } = false;

    public IRecordSource RecordSource { get; }
}

/// <summary>
/// Immutable holder for a search's count, result range, whether more results exist, and whether the
/// search was cancelled.
/// </summary>
public class TreeSearchResultInfo(
    int count,
    RangeI resultRange,
    bool areMoreResultsAvailable = default,
    bool didCancel = default) {
    public RangeI ResultRange { get; } = resultRange;
    public int Count { get; } = count;
    public bool AreMoreResultsAvailable { get; } = areMoreResultsAvailable;
    public bool DidCancel { get; } = didCancel;
}
