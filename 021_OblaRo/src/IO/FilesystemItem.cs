/*
 * Abstract observable base for filesystem tree nodes of type host, volume, folder or file. It
 * holds display properties with change notification and a lazily created child list. It loads
 * contents once, asynchronously, guarded by SyncLock and a TaskCompletionSource. The first caller
 * of LoadContents runs LoadContentsInternal while other callers await the same task. ClearChildren
 * cancels that task and replaces it so contents can be loaded again. The nested child list reports
 * each finished batch of changes to its owner, which raises both child events.
 */
namespace OblaRo.IO;

using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Threading;
using OblaRo.Utils;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IFilesystemItem))]
public abstract class FilesystemItem<TSelf> : ObservableObject, IFilesystemItem
  where TSelf : FilesystemItem<TSelf>
{
  /// <summary>
  /// Lazy, so items that are never expanded allocate no list. ChildCount and the explicit interface
  /// Children properties return 0 or empty without creating it, while Children, AddChild and
  /// PropagateSuspension create it.
  /// </summary>
  protected readonly Lazy<ObservableList<IFilesystemItem>> _children;
  private bool _hasChildren;
  private bool _hasSubfolder;
  private string _displayName;
  private FilesystemItemType _type;
  private bool _exists;
  private string _path;
  private long _byteLength;
  private string _typeDescription;
  private int _sortClass;
  private DateTime _createdDate;
  private DateTime _modifiedDate;

  protected FilesystemItem(IFileManager fileManager)
  {
    _children = new();
    FileManager = fileManager;
  }

  public event EventHandler<CollectionChangeEventArgs> ChildCollectionChanged;
  public event AsyncEventHandler<CollectionChangeEventArgs> ChildCollectionChangedAsync;

  /// <summary>
  /// Cancels the pending load task, so current awaiters of LoadContents get a cancellation
  /// exception. A fresh source makes HasLoadedContents false again, so the next LoadContents call
  /// reloads.
  /// </summary>
  public virtual void ClearChildren()
  {
    using (BeginNotifySuspensionScopeLocked())
    {
      if (_children.IsValueCreated)
        Children.Clear();

      IsLoadingContents = false;
      _loadContents.TrySetCanceled();
      _loadContents = new TaskCompletionSource<object>();
    }
  }

  public bool AddChild(IFilesystemItem child) => Children.TryAdd(child);

  public virtual IFilesystemItem FindParent() => Parent;

  /// <summary>
  /// HasLoadedContents is checked without the lock. The test and set of IsLoadingContents under
  /// SyncLock lets exactly one caller run the load; the rest await the shared task.
  /// </summary>
  public async Task LoadContents(bool includeFolders, bool includeFiles, IExecutionStatus status)
  {
    if (!HasLoadedContents)
    {
      bool isLoading = false;

      using (TimedLocker.Lock(SyncLock))
      {
        if (!IsLoadingContents)
        {
          isLoading = true;
          IsLoadingContents = true;
        }
      }

      if (!isLoading)
      {
        await _loadContents.Task;
        return;
      }

      try
      {
        await LoadContentsInternal(includeFolders, includeFiles, status);
        // IsLoadingContents stays true after success; HasLoadedContents now returns true, so later
        // calls return at once until ClearChildren.
        _loadContents.SetResult(null);
      }
      catch (Exception ex) when (ex.Unwrap() is COMException or UnauthorizedAccessException or IOException)
      {
        // COM, access and IO failures complete the task normally, so the item counts as loaded
        // with whatever children were added. It isn't retried until ClearChildren.
        var e = ex.Unwrap();
        Log.Info($"Failed to load filesystem contents ({e.GetType().Name}: {e.Message})");

        using (TimedLocker.Lock(SyncLock))
        {
          IsLoadingContents = false;
          _loadContents.SetResult(null);
        }
      }
      catch (Exception ex)
      {
        // Any other failure faults the task that current waiters hold. A new source is then
        // installed so a later LoadContents call can retry.
        Log.Handle(ex);

        using (TimedLocker.Lock(SyncLock))
        {
          IsLoadingContents = false;
          _loadContents.TrySetException(ex);
          _loadContents = new TaskCompletionSource<object>();
        }
      }
    }
  }

  public abstract IFilesystemItem Clone(bool deepCopy = false);
  object ICanClone.Clone(bool deepCopy) => Clone(deepCopy);

  protected virtual Task LoadContentsInternal(bool includeFolders, bool includeFiles, IExecutionStatus status)
  {
    return Task.CompletedTask;
  }

  /// <summary>
  /// Suspending notifications on this item also suspends its child list, so batched child changes
  /// are reported when the scope ends.
  /// </summary>
  protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
  {
    return base.PropagateSuspension().Append(Children.BeginNotifySuspensionScope());
  }

  /// <summary>
  /// Called by the child list once per finished batch; the same event args go to both the sync and
  /// the async handlers.
  /// </summary>
  protected virtual void OnChildCollectionChanged(ICollectionChanges<IFilesystemItem> changes, IReadOnlyArray<IFilesystemItem> items)
  {
    var e = new CollectionChangeEventArgs(changes);
    Notifier.RaiseEvent(ChildCollectionChanged, e);
    Notifier.RaiseEvent(ChildCollectionChangedAsync, e);
  }

  // Implement IFilesystemItem

  protected bool IsLoadingContents { get; private set; }
  /// <summary>
  /// Completion of this task, by result, exception or cancellation, is what HasLoadedContents
  /// reports.
  /// </summary>
  private TaskCompletionSource<object> _loadContents = new();

  public bool HasLoadedContents => _loadContents.Task.IsCompleted;
  public ObservableList<IFilesystemItem> Children => _children.Value;
  public string DisplayName { get => _displayName; protected set => Notifier.SetProperty(ref _displayName, value); }
  public bool Exists { get => _exists; protected set => Notifier.SetProperty(ref _exists, value); }
  public string Path { get => _path; protected set => Notifier.SetProperty(ref _path, value); }
  public int SortClass { get => _sortClass; protected set => Notifier.SetProperty(ref _sortClass, value); }

  /// <summary>
  /// The derived Is* flags are re-raised only when the stored type actually changes.
  /// </summary>
  public FilesystemItemType Type
  {
    get => _type;
    protected set
    {
      if (!Notifier.SetProperty(ref _type, value, out FilesystemItemType _))
        return;

      OnPropertyChanged(nameof(IsHost));
      OnPropertyChanged(nameof(IsVolume));
      OnPropertyChanged(nameof(IsFolder));
      OnPropertyChanged(nameof(IsFile));
      OnPropertyChanged(nameof(Type));
    }
  }

  public bool IsFolder => Type is FilesystemItemType.Folder;
  public bool IsFile => Type is FilesystemItemType.File;
  public bool IsVolume => Type == FilesystemItemType.Volume;
  public bool IsHost => Type == FilesystemItemType.Host;

  public long ByteLength { get => _byteLength; protected set => Notifier.SetProperty(ref _byteLength, value); }
  public string TypeDescription { get => _typeDescription; protected set => Notifier.SetProperty(ref _typeDescription, value); }
  public DateTime CreatedDate { get => _createdDate; protected set => Notifier.SetProperty(ref _createdDate, value); }
  public DateTime ModifiedDate { get => _modifiedDate; protected set => Notifier.SetProperty(ref _modifiedDate, value); }

  /// <summary>
  /// Setting HasSubfolder to true also sets HasChildren; setting it false leaves HasChildren
  /// unchanged.
  /// </summary>
  public bool HasSubfolder
  {
    get => _hasSubfolder;
    protected set
    {
      if (!Notifier.SetProperty(ref _hasSubfolder, value))
        return;

      if (value)
        HasChildren = true;

      OnPropertyChanged(nameof(HasSubfolder));
    }
  }

  public bool HasChildren { get => _hasChildren; protected set => Notifier.SetProperty(ref _hasChildren, value); }
  public int ChildCount => _children.IsValueCreated ? Children.Count : 0;
  abstract public IFilesystemItem Parent { get; set; }
  public bool HasParent => Parent is not null;
  public IFileManager FileManager { get; }

  // Implement IHasParent

  IParent IHasParent.Parent => Parent;

  // Implement IHasChildren

  IReadOnlyArray<IChild> IHasChildren.Children
  {
    get
    {
      if (!_children.IsValueCreated)
        return ReadOnlyArray<IChild>.Empty;
      return Children.ReadOnly;
    }
  }

  // Implement IParent<TChild>

  IReadOnlyArray<IFilesystemItem> IParent<IFilesystemItem>.Children
  {
    get
    {
      if (!_children.IsValueCreated)
        return ReadOnlyArray<IFilesystemItem>.Empty;
      
      return Children.ReadOnly;
    }
  }

  /// <summary>
  /// Child list bound to its owner; after the base class ends a change batch, the batch and a
  /// read-only view go to the owner's OnChildCollectionChanged.
  /// </summary>
  public class FilesystemItemListInternal : ChildList<TSelf, IFilesystemItem>
  {
    protected FilesystemItemListInternal(TSelf owner) : base(owner)
    {
    }

    protected override void OnEndChanging(ICollectionChanges<IFilesystemItem> items)
    {
      base.OnEndChanging(items);
      Owner?.OnChildCollectionChanged(items, ReadOnly);
    }
  }
}
