using OblaRo.Collections;

namespace OblaRo.ViewModels;

/// <summary>
/// The child nodes of a tree item, with its selected descendants as tree items.
/// </summary>
public interface ITreeItemViewModelList : ITreeNodeList
{
    new IReadOnlyArray<ITreeItemViewModel> SelectedDescendants { get; }
}
