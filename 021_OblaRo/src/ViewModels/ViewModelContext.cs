/*
 * Holds the shared services that view models reach through IViewModelContext and ITreeItemContext,
 * registered as one singleton for both interfaces. It builds per-model objects (undo service, drop
 * listener, contextual menu, item wrappers) by calling factory delegates on each request. File
 * manager, settings, messenger, case, paths and shutdown state are forwarded to the wrapped
 * OblaRoContext. The public constructor passes no contextual menu factory, so models built through
 * it get no contextual menu.
 */
using System;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IViewModelContext), typeof(ITreeItemContext) })]
public class ViewModelContext : ContextBase, IViewModelContext, ITreeItemContext
{
    private readonly Func<IUndoService> _undoServiceFactory;

    private readonly Func<IDragDropListener> _dropListenerFactory;

    // When null, CreateContextualMenuModel returns null and ViewModelBase leaves its
    // ContextualMenuModel unset.
    private readonly Func<IViewModel, IContextualMenuViewModel?>? _contextualMenuModelFactory;

    /// <summary>
    ///     ObservableCollection requires a valid Synchronization context or fail to provide notifications
    ///     So a Dispatcher is needed so that ObservableCollection can wire the event handlers in the constructor.
    /// </summary>
    public ViewModelContext(Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory,
                            IClipboard clipboard, INavigationService navigationService, IViewModelThreadDispatcher dispatcher,
                            ICommandManager commandManager, IOblaRoContext oblaRoContext)
        : this(null, dropListenerFactory, undoServiceFactory, clipboard, navigationService, dispatcher,
               commandManager, oblaRoContext)
    {
    }

    /// <summary>
    ///     ObservableCollection requires a valid Synchronization context or fail to provide notifications
    ///     So a Dispatcher is needed so that ObservableCollection can wire the event handlers in the constructor.
    /// </summary>
    protected ViewModelContext(Func<IViewModel, IContextualMenuViewModel?>? contextualMenuModelFactory
        , Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory, IClipboard clipboard
        , INavigationService navigationService, IDispatcher dispatcher, ICommandManager commandManager
        , IOblaRoContext oblaRoContext)
        : base(oblaRoContext)
    {
        _contextualMenuModelFactory = contextualMenuModelFactory;
        _dropListenerFactory = dropListenerFactory;
        _undoServiceFactory = undoServiceFactory;
        CommandManager = commandManager;
        Dispatcher = dispatcher;
        Clipboard = clipboard;
        NavigationService = navigationService;
    }

    // This overload takes no dispatcher, so Dispatcher is left unassigned.
    protected ViewModelContext(Func<IViewModel, IContextualMenuViewModel?>? contextualMenuModelFactory
        , Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory, IClipboard clipboard
        , INavigationService navigationService, ICommandManager commandManager, IOblaRoContext oblaRoContext)
        : base(oblaRoContext)
    {
        _contextualMenuModelFactory = contextualMenuModelFactory;
        _dropListenerFactory = dropListenerFactory;
        _undoServiceFactory = undoServiceFactory;
        CommandManager = commandManager;
        Clipboard = clipboard;
        NavigationService = navigationService;
    }

    public IItemViewModel<T> CreateItem<T>(T item)
        where T : class
    {
        // The new wrapper shares this context.
        return new ItemViewModel<T>(item, this);
    }

    public IUndoService CreateUndoService()
    {
        // Invokes the factory on every call; ViewModelBase calls it once per view model, through
        // its Lazy field.
        return _undoServiceFactory();
    }

    public IDragDropListener CreateDropListener()
    {
        return _dropListenerFactory();
    }

    public IContextualMenuViewModel? CreateContextualMenuModel(IViewModel target)
    {
        return _contextualMenuModelFactory != null ? _contextualMenuModelFactory(target) : null;
    }

    public IDispatcher Dispatcher { get; }

    public ICommandManager CommandManager { get; }

    public IFileManager FileManager => OblaRoContext.FileManager;

    public IAppSettings AppSettings => OblaRoContext.AppSettings;

    public IClipboard Clipboard { get; }

    public INavigationService NavigationService { get; }

    public IMessenger AppMessenger => OblaRoContext.AppMessenger;

    public ICaseProvider Case => OblaRoContext.Case;

    // Read from OblaRoContext on each access rather than stored.
    public bool IsAppShuttingDown => OblaRoContext.IsShuttingDown;

    // Redeclared with new; returns the same object as the base property.
    public new IOblaRoContext OblaRoContext => base.OblaRoContext;

    public IPaths Paths => OblaRoContext.Paths;
}
