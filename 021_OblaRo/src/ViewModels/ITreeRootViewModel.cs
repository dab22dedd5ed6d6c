/*
 * A tree item that is also the tree root and can refresh asynchronously.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels
{
    public interface ITreeRootViewModel : ITreeItemViewModel, ITreeRoot
    {
        Task Refresh();
    }
}
