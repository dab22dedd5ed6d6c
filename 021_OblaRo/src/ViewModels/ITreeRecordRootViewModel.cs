/*
 * Root of a record tree that adds a record source, sorter refresh and root drop permission.
 */
using OblaRo.Data;

namespace OblaRo.ViewModels
{
    public interface ITreeRecordRootViewModel : ITreeRecordViewModel, ITreeRootViewModel
    {
        void RefreshSorter();
        bool IsDropAllowedInRoot { get; set; }
        IRecordSource RecordSource { get; }
    }
}
