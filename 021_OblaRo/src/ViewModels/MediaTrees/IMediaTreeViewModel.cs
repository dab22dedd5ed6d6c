using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels.MediaTrees
{
    /// <summary>
    /// Represents a tree view model.
    /// </summary>
    public interface IMediaTreeViewModel : ITreeViewModel
    {
        /// <summary>
        /// Copies the currently selected model to the clipboard.
        /// </summary>
        /// <returns>Returns awaitable task.</returns>
        Task CopySelected();

        /// <summary>Copies the selected page's annotations, or pastes copied ones into the selection.</summary>
        Task CopyAnnotations();
        Task PasteAnnotations();

        /// <summary>Copies the selected segment's clips, or pastes copied ones into the selection.</summary>
        Task CopyClips();
        Task PasteClips();

        /// <summary>
        /// Pastes the selected record from the clipboard.
        /// </summary>
        /// <returns>Returns an awaitable task.</returns>
        Task PasteIntoSelection();

        /// <summary>
        /// Pastes the selected record from the clipboard.
        /// </summary>
        /// <returns>Returns an awaitable task.</returns>
        Task PasteBeforeSelection();

        /// <summary>
        /// Pastes the selected record from the clipboard.
        /// </summary>
        /// <returns>Returns an awaitable task.</returns>
        Task PasteAfterSelection();

        /// <summary>
        /// Reload records.
        /// </summary>
        /// <param name="forceRefresh">
        /// Specifies whether to force refresh.
        /// </param>
        /// <returns>Returns an awaitable task.</returns>
        Task Reload(Boolean forceRefresh);

        /// <summary>
        /// Controls whether the view model is opened.
        /// </summary>
        Boolean IsOpened { get; set; }

        /// <summary>
        /// Adds the specified record to the tree from outside of
        /// this tree were it was added.
        /// </summary>
        /// <param name="record">Specifies record to add.</param>
        /// <param name="addToParent">
        /// Optional record to add the one being added to.
        /// </param>
        /// <param name="atIndex">Optional specific index to add at.</param>
        /// <returns>
        /// Returns a task with true if the record was added,
        /// false otherwise.
        /// </returns>
        Task<Boolean> TryAddRecord(ICaseRecord record,
            IParentRecord? addToParent, int? atIndex,
            ICaseContext caseContext);

        /// <summary>
        /// Selects the specified item.
        /// </summary>
        /// <param name="record">Specifies record to select.</param>
        /// <param name="bringToTop">
        /// Specifies whether to scroll to the item.
        /// </param>
        /// <param name="doNotExpand">
        /// Specifies whether to do not expand the record. This will cause the
        /// search to fail for children.
        /// </param>
        /// <returns>Returns an awaitable task.</returns>
        Task SelectRecord(ICaseRecord record
            , Boolean bringToTop = false
            , Boolean doNotExpand = false);

        /// <summary>
        /// Shows or selects a main window for the current
        /// tree item (calling ShowView on the item).
        /// </summary>
        /// <returns>An awaitable task.</returns>
        Task ShowViewForSelectedItem();
        
        /// <summary>
        /// Toggles the selected scene's auto-advance state.
        /// </summary>
        /// <param name="vm">Specifies view model to change.</param>
        Task ToggleSceneAutoAdvance(ITreeRecordViewModel vm);

        /// <summary>
        /// Collapses the expansion of all nodes at the top level and below.
        /// </summary>
        void CollapseAllNodes();

        /// <summary>
        /// Gets or sets whether to auto load records.
        /// </summary>
        Boolean AutoLoad { get; set; }

        /// <summary>
        /// Gets the tree nodes.
        /// </summary>
        TreeRecordList TreeItems { get; }

        /// <summary>
        /// Gets the root.
        /// </summary>
        ITreeRecordRootViewModel TreeRoot { get; }

        /// <summary>
        /// Gets the selected items.
        /// </summary>
        IReadOnlyArray<ICaseRecord> SelectedItems { get; }

        /// <summary>
        /// Gets whether can copy.
        /// </summary>
        Boolean CanCopy { get; }

        /// <summary>
        /// Gets whether can paste.
        /// </summary>
        Boolean CanPaste { get; }

        /// <summary>
        /// Gets whether can go to paste an item above the current selection.
        /// </summary>
        Boolean CanPasteBeforeSelection { get; }

        /// <summary>
        /// Gets whether can go to paste an item below the current selection.
        /// </summary>
        Boolean CanPasteAfterSelection { get; }

        /// <summary>
        /// Gets the view model context.
        /// </summary>
        IMediaTreeContext ViewModelContext { get; }
    }
}
