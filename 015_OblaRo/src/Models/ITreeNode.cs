using OblaRo.Collections;

namespace OblaRo.Models;

/// <summary>
/// A node in a tree view hierarchy that wraps a hierarchic item.
/// </summary>
public interface ITreeNode : IEquivalence, IAncestor<ITreeNode>, IAncestor, IParent,
   IHasChildren, IHierarchic, IHasDescendants, IParent<ITreeNode>, IChild<ITreeNode>,
   IChild, IHasParent, ISelectable, INotify
{
   //----------------------------------------------------------
   // Events
   //

   /// <summary>
   /// Occurs before the node is expanded or collapsed.
   /// </summary>
   event EventHandler ExpandedChanging;

   /// <summary>
   /// Occurs after the node is expanded or collapsed.
   /// </summary>
   event EventHandler ExpandedChanged;

   /// <summary>
   /// Occurs when whether the node can be expanded changes.
   /// </summary>
   event EventHandler ExpandableChanged;

   /// <summary>
   /// Occurs when the expanded descendants of this node change.
   /// </summary>
   event EventHandler ExpandedDescendantCollectionChanged;

   /// <summary>
   /// Occurs when the selected descendants of this node change.
   /// </summary>
   event EventHandler SelectedDescendantCollectionChanged;

   /// <summary>
   /// Raised when this node should be brought into view.
   /// </summary>
   event EventHandler<BringIntoViewRequestEventArgs> BringIntoViewRequested;

   /// <summary>
   /// Raised when a descendant of this node should be brought into view.
   /// </summary>
   event EventHandler<BringIntoViewRequestEventArgs> BringDescendantIntoViewRequested;

   //----------------------------------------------------------
   // Methods
   //

   /// <summary>
   /// Removes all children of this node.
   /// </summary>
   void ClearChildren();

   /// <summary>
   /// Called after this node is removed from its tree.
   /// </summary>
   void OnRemovedFromTree();

   /// <summary>
   /// Initializes a child node for an item.
   /// </summary>
   /// <param name="child">The child node.</param>
   /// <param name="item">The item the child wraps.</param>
   void InitializeChild(ITreeNode child, IHierarchic item);

   /// <summary>
   /// Requests that this node be brought into view.
   /// </summary>
   /// <param name="toTop">Whether to show the node at the top of the view.</param>
   void BringIntoView(bool toTop = false);

   //----------------------------------------------------------
   // Properties
   //

   /// <summary>
   /// Whether this node expands automatically.
   /// </summary>
   bool AutoExpand { get; set; }

   /// <summary>
   /// Whether this node can be expanded.
   /// </summary>
   bool IsExpandable { get; }

   /// <summary>
   /// Whether this node is expanded.
   /// </summary>
   bool IsExpanded { get; set; }

   /// <summary>
   /// The depth of this node in its tree.
   /// </summary>
   int Level { get; }

   /// <summary>
   /// The root of the tree.
   /// </summary>
   ITreeRoot Root { get; }

   /// <summary>
   /// The item this node wraps.
   /// </summary>
   IHierarchic Item { get; }

   /// <summary>
   /// The child nodes.
   /// </summary>
   new ITreeNodeList Children { get; }
}

/// <summary>
/// The root node of a tree view hierarchy.
/// </summary>
public interface ITreeRoot : ITreeNode
{
   /// <summary>
   /// Deselects all selected nodes in the tree.
   /// </summary>
   void ClearSelection();

   /// <summary>
   /// Selects nodes.
   /// </summary>
   /// <param name="nodes">Nodes to select.</param>
   void SetSelection(IReadOnlyArray<ITreeNode> nodes);
}
