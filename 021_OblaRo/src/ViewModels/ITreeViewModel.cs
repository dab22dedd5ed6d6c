/*
 * Contract for a tree view model that exposes its root, its item list, its tree context, a
 * selection-changed event and drop permission.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels
{
    public interface ITreeViewModel : IViewModel
    {
        event EventHandler SelectionChanged;
        void InvalidateSelection();

        bool IsDropAllowed { get; set; }
        ITreeRoot TreeRoot { get; }
        ITreeItemViewModelList TreeItems { get; }
        ITreeContext ViewModelContext { get; }
    }
}
