/*
 * Presents one filesystem item as a node in a file browser tree and fills its child nodes from the
 * item's folder contents. Reload asks GetChildItems for the item's children, loading them from
 * disk on first use or when none are known, and hands the result to the child list, which builds
 * one child view model per item. The ShowFiles and ShowFolders filters are stored here, copied
 * into the child list when it is created, and from there into each child, so a subtree shares the
 * same filters. Changes to the item's HasSubfolder value or to either child collection raise
 * expandability notifications.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Threading;
using System.ComponentModel;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IFilesystemItemViewModel))]
public class FilesystemItemViewModel
:
    TreeItemViewModel<FilesystemItemViewModel, IFilesystemItem>,
    IFilesystemItemViewModel
{
    #region Fields
    private bool _showFiles;
    private bool _showFolders;
    /// <summary>
    /// Starts true so the first GetChildItems call loads contents from disk even when the item
    /// already holds children, such as ones added earlier through AddItemChild.
    /// </summary>
    private bool _isIncompletelyLoaded = true;
    #endregion


    #region Constructor
    public FilesystemItemViewModel(IFileBrowserContext treeContext, IMediaContext mediaContext, ITreeItemContext treeNodeContext)
        :
        base(treeContext, treeNodeContext)
    {
        MediaContext = mediaContext;
    }
    #endregion


    #region Methods


    /// <summary>
    /// Adds the child to the model only when no equivalent child is present, so adding the same
    /// entry twice leaves one, and then reloads the nodes in either case. Guard stops the call when
    /// no item is bound.
    /// </summary>
    public Task AddItemChild(IFilesystemItem child, IExecutionStatus status)
    {
        var item = Item;
        Guard.IsNotNull(item);

        if (!item.Children.ContainsEquivalent(child))
        {
            item.AddChild(child);
        }

        return Reload(status);
    }

    /// <summary>
    /// The model's children are cleared before the node list so a later load does not find the old
    /// items again.
    /// </summary>
    public override void ClearChildren()
    {
        Item?.ClearChildren();
        base.ClearChildren();
    }

    protected override async Task Reload(IExecutionStatus status)
    {
        status.Message = Properties.Resources.Status_LoadingFolder;
        // Seven tenths of the status range cover loading the items and the remaining three tenths
        // cover filling the list.
        var items = await GetChildItems(status.ToRange(0.7f));
        Guard.IsNotNull(items);

        Children.SetItems(items.ToReadOnly(), status.ToRange(0.3f));
    }

    protected override async Task<IReadOnlyArray<IFilesystemItem>> GetChildItems(IExecutionStatus status)
    {
        try
        {
            var item = Item;
            // A file or a missing item has no children, so an empty array is returned and Reload
            // empties the child list.
            if (item is not { IsFolder: true })
            {
                // Always clear the child items
                return ReadOnlyArray<IFilesystemItem>.Empty;
            }

            if (item.ChildCount == 0 || _isIncompletelyLoaded)
            {
                // The flag is cleared before the await, so if loading fails, only a child count of
                // zero makes a later call load again.
                _isIncompletelyLoaded = false;
                await item.LoadContents(ShowFolders, ShowFiles, status);
            }

            return item.Children;
        }
        catch (OperationCanceledException)
        {
        }
        catch (UnauthorizedAccessException e)
        {
            Log.Handle(e, LogAspect.FileSystem);
        }
        catch (IOException e)
        {
            Log.Handle(e, LogAspect.FileSystem);
        }

        // Cancellation and access or I/O failures all end here with an empty array, which Reload
        // then applies, so the node shows no children; only the access and I/O failures are
        // logged.
        return ReadOnlyArray<IFilesystemItem>.Empty;
    }

    protected override ITreeItemViewModelList CreateChildList()
    {
        return new FilesystemItemViewModelList(this);
    }

    protected override void InitializeChildList(ITreeItemViewModelList childList)
    {
        // The cast holds because CreateChildList makes a FilesystemItemViewModelList; the filters
        // are copied before the base setup so children created during it already see them.
        var list = (FilesystemItemViewModelList)childList;
        list.ShowFiles = ShowFiles;
        list.ShowFolders = ShowFolders;

        base.InitializeChildList(childList);
    }

    protected override void BindItem(IFilesystemItem item)
    {
        base.BindItem(item);
        // The handler is removed again in UnbindItem, so an item replaced by another no longer
        // drives this node.
        item.PropertyChanged += HandleItemPropertyChanged;
    }

    protected override void UnbindItem(IFilesystemItem item)
    {
        base.UnbindItem(item);
        item.PropertyChanged -= HandleItemPropertyChanged;
    }

    protected override void OnChildCollectionChanged(ICollectionChanges changes)
    {
        base.OnChildCollectionChanged(changes);
        // A changed node list can change whether the node is expandable.
        OnHasSubfolderChanged();
    }

    protected void OnHasSubfolderChanged()
    {
        OnExpandableChanged();
    }

    protected override async Task OnItemChildCollectionChanged(ICollectionChanges changes)
    {
        OnExpandableChanged();
        await base.OnItemChildCollectionChanged(changes);
        await SyncChildNodes();
    }

    protected override void OnExpandedChanged()
    {
        base.OnExpandedChanged();
    }

    protected sealed override void OnViewAppeared()
    {
        base.OnViewAppeared();
    }

    protected sealed override void OnViewAppearing()
    {
        base.OnViewAppearing();
    }

    protected sealed override void OnViewDisappeared()
    {
        base.OnViewDisappeared();
    }

    protected sealed override void OnViewDisappearing()
    {
        base.OnViewDisappearing();
    }

    private void HandleItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only HasSubfolder is watched, since it feeds the node's expandability.
        if (e.PropertyName == nameof(IFilesystemItem.HasSubfolder))
        {
            OnHasSubfolderChanged();
        }
    }
    #endregion


    #region Properties
    protected IFilesystemItem? FilesystemRoot => TreeContext.FilesystemRoot;

    public bool ShowFiles
    {
        get => _showFiles;
        set
        {
            // An unchanged value stops here without syncing or notifying. The list is only updated
            // once it exists, and SyncChildNodes runs without being awaited, with its faults
            // passed to HandleFaulted; ShowFolders below follows the same steps.
            if (!Notifier.SetProperty(ref _showFiles, value, out _)) return;
            if (IsChildListCreated)
            {
                var children = Children;
                if (children is not null)
                {
                    children.ShowFiles = value;
                }
            }
            OblaRo.Extensions.TaskExtensions.HandleFaulted(SyncChildNodes());
            OnPropertyChanged();
        }
    }

    public bool ShowFolders
    {
        get => _showFolders;
        set
        {
            if (!Notifier.SetProperty(ref _showFolders, value, out _)) return;
            if (IsChildListCreated)
            {
                var children = Children;
                if (children is not null)
                {
                    children.ShowFolders = value;
                }
            }
            OblaRo.Extensions.TaskExtensions.HandleFaulted(SyncChildNodes());
            OnPropertyChanged();
        }
    }


    public new IFileBrowserContext? TreeContext => (IFileBrowserContext?)base.TreeContext;

    public IMediaContext? MediaContext { get; }

    public new IFilesystemRootViewModel? Root => (IFilesystemRootViewModel?)base.Root;

    public new FilesystemItemViewModelList Children => (FilesystemItemViewModelList)base.Children;
    #endregion
}
