/*
 * Makes a tree's root and nodes from the two factories it is given, passing itself to each, so
 * every node built this way shares this one context. Searching, loading and updating each run as a
 * named operation on the single work list passed in. Only updating is case-scoped.
 */
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// The context shared by every node of one tree: it creates the root and the nodes, holds the
/// selection mode, and runs the tree's loads, searches and updates.
/// </summary>
public abstract class TreeContextBase<TRoot, TRootData, TNode> : ViewModelContext, ITreeContext
    where TRoot : class, ITreeRoot
    where TRootData : class
    where TNode : class, ITreeNode
{
    private readonly Func<ITreeContext, TRoot> _rootFactory;
    private readonly Func<ITreeContext, TNode> _nodeFactory;
    private TreeSelectionMode _selectionMode;

    public event EventHandler? SelectionModeChanged;

    protected TreeContextBase(
        Func<ITreeContext, TRoot> rootFactory,
        Func<ITreeContext, TNode> nodeFactory,
        Func<IViewModel, IContextualMenuViewModel?>? contextualMenuModelFactory,
        IWorkList workList,
        Func<IDragDropListener> dropListenerFactory,
        Func<IUndoService> undoServiceFactory,
        IClipboard clipboard,
        INavigationService navigationService,
        ICommandManager commandManager,
        IOblaRoContext oblaRoContext)
        : base(contextualMenuModelFactory, dropListenerFactory, undoServiceFactory, clipboard, navigationService,
            commandManager, oblaRoContext)
    {
        _rootFactory = rootFactory;
        _nodeFactory = nodeFactory;
        SearchOp = new WorkOperation("Search tree", workList);
        LoadOp = new WorkOperation("Load tree", workList);
        UpdateOp = new CaseScopedOperation("Update tree", workList);
    }

    /// <summary>
    /// Each call creates a new root through the factory given at construction.
    /// </summary>
    public TRoot CreateRoot() => _rootFactory(this);

    public TNode CreateNode() => _nodeFactory(this);

    /// <summary>
    /// Callers that hold only ITreeContext get the same root and nodes as the typed methods, built
    /// by the same factories.
    /// </summary>
    ITreeRoot ITreeContext.CreateRoot() => CreateRoot();

    ITreeNode ITreeContext.CreateNode() => CreateNode();

    public WorkOperation SearchOp { get; }

    public WorkOperation LoadOp { get; }

    public CaseScopedOperation UpdateOp { get; }

    /// <summary>
    /// Taken from the generic argument, so it is known before any root exists.
    /// </summary>
    public Type RootItemType => typeof(TRootData);

    public TreeSelectionMode SelectionMode
    {
        get => _selectionMode;
        set
        {
            // Setting the mode it already has returns here, so SelectionModeChanged is raised only
            // on a real change.
            if (_selectionMode == value)
                return;
            _selectionMode = value;
            SelectionModeChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
