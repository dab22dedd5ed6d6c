/*
 * Holds the child view models of a filesystem node, kept in the order FilesystemItemComparer gives
 * their items, and passes the node's ShowFiles and ShowFolders filters on to each child before the
 * base setup runs. The two setters only store and announce the values; they do not touch existing
 * children.
 */
using OblaRo.Comparers;
using OblaRo.IO;

namespace OblaRo.ViewModels;

public class FilesystemItemViewModelList
    : 
    TreeItemViewModelList<IFilesystemItemViewModel, IFilesystemItem>
{
    #region Fields
    private bool _showFiles;
    private bool _showFolders;
    #endregion


    #region Constructor
    public FilesystemItemViewModelList(IFilesystemItemViewModel owner)
        : base(owner)
    {
        Guard.IsNotNull(owner);
        // Compares the wrapped items, so a null view model or one without an item is compared as a
        // null item.
        Sorter = (x, y) => FilesystemItemComparer.Default.Compare(x?.Item, y?.Item);
    }
    #endregion


    #region Methods
    protected override void InitializeChild(IFilesystemItemViewModel child, IFilesystemItem item)
    {
        child.ShowFiles = ShowFiles;
        child.ShowFolders = ShowFolders;

        base.InitializeChild(child, item);
    }
    #endregion


    #region Properties
    public bool ShowFiles
    {
        get => _showFiles;
        set => Notifier.SetProperty(ref _showFiles, value);
    }


    public bool ShowFolders
    {
        get => _showFolders;
        set => Notifier.SetProperty(ref _showFolders, value);
    }
    #endregion
}
