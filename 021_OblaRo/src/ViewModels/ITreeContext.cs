using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels
{
    public interface ITreeContext : IViewModelContext
    {
        event EventHandler SelectionModeChanged;
        ITreeNode CreateNode();
        ITreeRoot CreateRoot();

        WorkOperation SearchOp { get; }
        WorkOperation LoadOp { get; }
        CaseScopedOperation UpdateOp { get; }

        Type RootItemType { get; }
        TreeSelectionMode SelectionMode { get; set; }
    }

    /// <summary>
    /// TNode is covariant, so a context for a derived node type can stand where one for a base node
    /// type is expected.
    /// </summary>
    public interface ITreeContext<out TNode> : ITreeContext
        where TNode : class, ITreeNode
    {
        /// <summary>
        /// Hides the base CreateNode; code holding a plain ITreeContext calls the base member, so
        /// implementations keep both consistent.
        /// </summary>
        new TNode CreateNode();
    }

    /// <summary>
    /// A complete picture of how to model view model nodes in a particular context. 
    /// Primarily used to indicate the models to create within the context.
    /// </summary>
    public interface ITreeContext<out TRoot, TRootData, out TNode> : ITreeContext<TNode>
        where TRoot : class, ITreeRoot
        where TRootData : class
        where TNode : class, ITreeNode
    {
        /// <summary>
        /// TRootData is invariant, so contexts differing only in it do not convert to each other.
        /// </summary>
        new TRoot CreateRoot();
    }
}
