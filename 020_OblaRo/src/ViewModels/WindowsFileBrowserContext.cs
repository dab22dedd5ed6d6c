/*
 * Specialises the file browser context for Windows. Its constructor forwards all services to the
 * base and wraps the root and node factories in lambdas that pass the context through unchanged.
 * The root and CreateDesktop build a new desktop item from OblaRoContext.FileManager on every
 * call, while items for paths are built as WindowsFilesystemItem.
 */
using System;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

[ServiceRegistration(typeof(IFileBrowserContext))]
public class WindowsFileBrowserContext : FileBrowserContext
{
    public WindowsFileBrowserContext(
        Func<IFileBrowserContext, IFilesystemRootViewModel> rootFactory,
        Func<IFileBrowserContext, IFilesystemItemViewModel> nodeFactory,
        IWorkList workList,
        Func<IDragDropListener> dropListenerFactory,
        Func<IUndoService> undoServiceFactory,
        IClipboard clipboard,
        INavigationService navigationService,
        ICommandManager commandManager,
        IOblaRoContext oblaRoContext) : base(
            ctx => rootFactory(ctx),
            ctx => nodeFactory(ctx),
            workList,
            dropListenerFactory,
            undoServiceFactory,
            clipboard,
            navigationService,
            commandManager,
            oblaRoContext)
    {
    }

    public IWpfFilesystemItem CreateDesktop() =>
        WindowsFilesystemItem.CreateDesktop(OblaRoContext.FileManager);

    /// <summary>
    /// A new desktop item is created on every read of this property.
    /// </summary>
    public override IFilesystemItem FilesystemRoot =>
        WindowsFilesystemItem.CreateDesktop(OblaRoContext.FileManager);

    /// <summary>
    /// Unlike the root, this uses the inherited FileManager rather than
    /// OblaRoContext.FileManager.
    /// </summary>
    public override IFilesystemItem CreateFilesystemItem(string path) =>
        new WindowsFilesystemItem(path, FileManager);
}
