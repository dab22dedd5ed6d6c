/*
 * Tree item for designations that decides the order of its children. When both items are scenes,
 * they are compared by display order first. Any tie, and any pair that is not two scenes, falls
 * back to comparing primary keys. A null item counts as key int.MaxValue. When the item changes,
 * the display name is updated before the base class handles the change.
 */
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.ViewModels.MediaTrees;


#nullable enable

namespace OblaRo.ViewModels.Designations;

/// <summary>An item of the designations tree; scenes are ordered by display order, then by primary key.</summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IDesignationsTreeItemViewModel))]
public class DesignationsTreeItemViewModel : TreeRecordViewModel, IDesignationsTreeItemViewModel
{
    public DesignationsTreeItemViewModel(System.Func<string, OblaRo.IO.IFilesystemItem> filesystemItemFactory,
        OblaRo.Media.IMediaProvider mediaProvider, OblaRo.Transcripts.ITranscriptToolkit transcriptToolkit, OblaRo.Media.IPdfToolkit pdfToolkit,
        IDataContext dataContext, OblaRo.ViewModels.MediaTrees.IMediaTreeContext treeContext, ITreeItemContext viewModelContext)
        : base(filesystemItemFactory, mediaProvider, transcriptToolkit, pdfToolkit, dataContext, treeContext, viewModelContext)
    { }

    protected override void OnItemChanged()
    {
        UpdateDisplayName();
        base.OnItemChanged();
    }

    protected override System.Comparison<ITreeRecordViewModel?>? CreateChildComparison() => ChildComparison;

    /// <summary>
    /// Example: scenes with display orders 2 and 1 sort the second first. Scenes with equal order 3
    /// and keys 10 and 7 put key 7 first. A null item takes int.MaxValue as its key, so it sorts
    /// after every item whose key is smaller.
    /// </summary>
    private int ChildComparison(ITreeRecordViewModel? x, ITreeRecordViewModel? y)
    {
        var xItem = x?.Item;
        var yItem = y?.Item;

        if (xItem is DesignationScene xScene && yItem is DesignationScene yScene)
        {
            var order = xScene.DisplayOrder.CompareTo(yScene.DisplayOrder);
            if (order != 0)
                return order;
        }

        var xKey = xItem is not null ? xItem.PrimaryKey : int.MaxValue;
        var yKey = yItem is not null ? yItem.PrimaryKey : int.MaxValue;
        return xKey.CompareTo(yKey);
    }

    /// <summary>
    /// Hides the base member with new so the base class's toolkit can be read through this type.
    /// </summary>
    public new OblaRo.Transcripts.ITranscriptToolkit TranscriptToolkit => base.TranscriptToolkit;

    private void UpdateDisplayName()
    {
    }
}
