using OblaRo.Models;

namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// The context of a media tree as its nodes see it; new nodes are tree record view models.
/// </summary>
public interface IMediaTreeContext : IMediaTreeContextBase, ITreeContext<ITreeRecordViewModel>
{
}

/// <summary>
/// The context of a media tree whose root lists records of one type.
/// </summary>
public interface IMediaTreeContext<TRootData> : IMediaTreeContextBase<TRootData>
    where TRootData : class, ICaseRecord
{
}

/// <summary>
/// The context of a media tree with its own root and node view model types.
/// </summary>
public interface IMediaTreeContext<TRoot, TRootData, TNode> : IMediaTreeContextBase<TRootData>
    where TRoot : class, ITreeRecordRootViewModel, TNode
    where TRootData : class, ICaseRecord
    where TNode : class, ITreeRecordViewModel
{
}
