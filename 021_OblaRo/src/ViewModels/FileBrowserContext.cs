/*
 * Abstract tree context for browsing filesystem items, registered to be created per dependency as
 * IFileBrowserContext. It casts the base context back to IFileBrowserContext for the root and node
 * factories, limits selection to siblings, and creates a long-running "Load files" operation on
 * the given work list. Subclasses supply the root item and map a path to an item.
 */
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(IFileBrowserContext) })]
public abstract class FileBrowserContext : TreeContextBase<IFilesystemRootViewModel, IFilesystemItem, IFilesystemItemViewModel>, IFileBrowserContext
{
    public WorkOperation LoadFilesOp { get; }

    public FileBrowserContext(
        Func<IFileBrowserContext, IFilesystemRootViewModel> rootFactory,
        Func<IFileBrowserContext, IFilesystemItemViewModel> nodeFactory,
        IWorkList workList,
        Func<IDragDropListener> dropListenerFactory,
        Func<IUndoService> undoServiceFactory,
        IClipboard clipboard,
        INavigationService navigationService,
        ICommandManager commandManager,
        IOblaRoContext oblaRoContext)
        : base(ctx => rootFactory.Invoke((IFileBrowserContext)ctx), ctx => nodeFactory.Invoke((IFileBrowserContext)ctx), null, workList, dropListenerFactory, undoServiceFactory, clipboard, navigationService, commandManager, oblaRoContext)
    {
        SelectionMode = TreeSelectionMode.Siblings;
        // The operation runs on TaskDispatcher.LongRunning and is exposed as LoadFilesOp.
        LoadFilesOp = new WorkOperation("Load files", TaskDispatcher.LongRunning, workList);
    }

    public abstract IFilesystemItem CreateFilesystemItem(string path);
    public abstract IFilesystemItem FilesystemRoot { get; }
}
