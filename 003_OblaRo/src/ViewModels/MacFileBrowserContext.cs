/*
 * File browser context for macOS. Its root is a MacFilesystemItem at "/", and every item it
 * creates is a MacFilesystemItem too. All other behaviour comes from FileBrowserContext, which
 * receives its factories and services.
 */
using System;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Services.UnifiedSearch;
using OblaRo.Threading;
using MvvmCross;

namespace OblaRo.ViewModels;

/// <summary>
/// macOS implementation of <see cref="IFileBrowserContext"/> that provides the
/// Mac-specific root filesystem item (anchored at "/").
/// </summary>
[ServiceRegistration(CreationPolicy.NewInstance, new[] { typeof(IFileBrowserContext) })]
public class MacFileBrowserContext : FileBrowserContext
{
	public MacFileBrowserContext(
		Func<IFileBrowserContext, IFilesystemRootViewModel> rootFactory,
		Func<IFileBrowserContext, IFilesystemItemViewModel> nodeFactory,
		IWorkList workList,
		Func<IDragDropListener> dropListenerFactory,
		Func<IUndoService> undoServiceFactory,
		IClipboard clipboard,
		INavigationService navigationService,
		ICommandManager commandManager,
		IOblaRoContext oblaRoContext)
	    : base(ctx => rootFactory(ctx), ctx => nodeFactory(ctx), workList,
		   dropListenerFactory, undoServiceFactory, clipboard, navigationService,
		   commandManager, oblaRoContext)
	{
		// Built once, after the base constructor has set OblaRoContext, using that context's
		// FileManager.
		_root = new MacFilesystemItem("/", OblaRoContext.FileManager);
	}

	private MacFilesystemItem _root;

	public override IFilesystemItem FilesystemRoot => _root;

	// Creates a new item on every call, so two calls for the same path return distinct objects.
	public override IFilesystemItem CreateFilesystemItem(string path)
		=> new MacFilesystemItem(path, FileManager);
}
