using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;

using OblaRo.Collections.Specialized;
using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// Provides methods used to traverse node hierarchies in specific view structure.
/// </summary>
public interface ITreeNodeList : IReadOnlyIndexedList, IReadOnlyObservableList, 
   INotifyItems,
   IHasReadOnly<ITreeNode>
{
   //----------------------------------------------------------
   // Events
   //

   /// <summary>
   /// Occurs when the <see cref="ExpandedDescendants"/> collection changes.
   /// </summary>
   event EventHandler ExpandedDescendantCollectionChanged;

   /// <summary>
   /// Occurs when the <see cref="SelectedDescendants"/> collection changes.
   /// </summary>
   event EventHandler SelectedDescendantCollectionChanged;

   /// <summary>
   /// Occurs when the structure of the <see cref="Descendants"/> collection changes.
   /// </summary>
   event EventHandler<CollectionChangeEventArgs<ITreeNode>>
      DescendantCollectionChanged;

   /// <summary>
   /// Raised when the item at a specified index should be brought into view.
   /// </summary>
   event EventHandler<BringIntoViewRequestEventArgs>
      BringDescendantIntoViewRequested;

   /// <summary>
   /// Selects all non-virtual matches to an search text.
   /// </summary>
   /// <param name="searchText">Text to search for.</param>
   /// <param name="token">Cancellation token to cancel the request.</param>
   /// <returns>True if the selection changes; otherwise false.</returns>
   /// <remarks>
   /// <para>
   /// This method can run asynchronously, and when it does, descendant collections
   /// may have indeterminate content.
   /// </para>
   /// <para>
   /// Has no effect if the specified text is null or empty.
   /// </para>
   /// </remarks>
   bool SetSelection(string searchText, CancellationToken token = default);

   /// <summary>
   /// Selects nodes.
   /// </summary>
   /// <param name="nodes">Nodes to select.</param>
   /// <param name="token">Cancellation token to cancel the request.</param>
   /// <remarks>
   /// This method can run asynchronously, and when it does, descendant collections
   /// may have indeterminate content.
   /// </remarks>
   void SetSelection(IReadOnlyArray<ITreeNode> nodes,
      CancellationToken token  = default);

   /// <summary>
   /// Deselects all selected nodes in the hierarchy.
   /// </summary>
   /// <remarks>
   /// <para>
   /// This method can run asynchronously, and when it does, descendant collections
   /// may have indeterminate content.
   /// </para>
   /// <para>
   /// Has no effect if there are no selected nodes.
   /// </para>
   /// </remarks>
   void ClearSelection();

   /// <summary>
   /// Removes all nodes from everywhere in the hierarchy.
   /// </summary>
   /// <remarks>
   /// <para>
   /// Expanded and selected descendant collections are also cleared.
   /// </para>
   /// <para>
   /// This method can run asynchronously, and when it does, descendant collections
   /// may have indeterminate content.
   /// </para>
   /// </remarks>
   void ClearAll ();

   //----------------------------------------------------------
   // Properties
   //

   /// <summary>
   /// All currently expanded descendants in the hierarchy.
   /// </summary>
   /// <remarks>
   /// <para>
   /// Occasionally, for asynchronous searches, or background shape list updating,
   /// this collect may not yet be updated to reflect the current hierarchy.
   /// </para>
   /// </remarks>
   IReadOnlyArray<ITreeNode> ExpandedDescendants { get; }

   /// <summary>
   /// All currently selected descendants in the hierarchy.
   /// </summary>
   /// <remarks>
   /// <para>
   /// Occasionally, for asynchronous searches, or background shape list updating,
   /// this collect may not yet be updated to reflect the current hierarchy.
   /// </para>
   /// </remarks>
   IReadOnlyArray<ITreeNode> SelectedDescendants { get; }

   /// <summary>
   /// All currently known descendants in the hierarchy.
   /// </summary>
   /// <remarks>
   /// Occasionally, for asynchronous searches, or background shape list updating,
   /// this collect may not yet be updated to reflect the current hierarchy.
   /// </remarks>
   IReadOnlyArray<ITreeNode> Descendants { get; }

   /// <summary>
   /// Provides direct access to items in this list.
   /// </summary>
   IReadOnlyObservableList<IHierarchic> Items { get; }

   /// <summary>
   /// Returns true if there are one or more descendant nodes that have been selected.
   /// </summary>
   bool HasSelection { get; }

   /// <summary>
   /// Returns true if there's only one node that's been selected.
   /// </summary>
   bool HasSingleSelection { get; }
}
