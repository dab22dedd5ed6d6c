/*
 * Contract for a node in a view-model tree that accepts drops. It redeclares the inherited Parent,
 * Children and BringIntoView with tree-item types. Each node wraps an IHierarchic item and knows
 * both its tree context and its item context.
 */
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels
{
    public interface ITreeItemViewModel : IItemViewModel, ITreeNode, ICanAcceptDrop
    {
        IParent GetParentForChildItems();
        new void BringIntoView(bool toTop = false);
        void RaisePropertyChanged(string propertyName);

        ITreeContext TreeContext { get; }
        ITreeItemContext ViewModelContext { get; }
        new ITreeItemViewModel? Parent { get; }
        new ITreeItemViewModelList Children { get; }
        IHierarchic Item { get; }
        bool IsReadOnly { get; }
        bool IsChildrenLoading { get; }
        bool IsActive { get; }

    }
}
