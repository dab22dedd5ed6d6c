using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels.MediaTrees
{
    /// <summary>
    /// Represents the base for all tree view models.
    /// </summary>
    public interface IMediaTreeContextBase : ITreeContext
        , IHasDispatcher
    {
        //
        // Summary:
        //     Registers a handler invoked when records are inserted at the root.
        void RegisterRootInsertionHandler(IMediaTreeViewModel owner
            , Func<IReadOnlyArray<IRecord>
            , CancellationToken, Task> handler);
        //
        // Summary:
        //     Registers a handler invoked when records are deleted from the root.
        void RegisterRootDeletionHandler(IMediaTreeViewModel owner
            , Func<IReadOnlyArray<int>
            , CancellationToken, Task> handler);
        /// <summary>
        /// Creates a edit record model.
        /// </summary>
        /// <returns>Returns created record model.</returns>
        IEditRecordViewModel CreateEditRecordModel(ICaseContext caseContext);

        /// <summary>
        /// Creates a summary record model.
        /// </summary>
        /// <returns>Returns created summary model.</returns>
        IMediaSummaryViewModel CreateSummaryModel();

        /// <summary>
        /// Clears all expanded states.
        /// </summary>
        void ClearExpandedStates();

        /// <summary>
        /// Gets whether the node is expanded.
        /// </summary>
        /// <param name="node">Specifies node to check.</param>
        /// <returns>Returns true if the node is expanded.</returns>
        bool IsExpanded(ITreeRecordViewModel node);

        /// <summary>
        /// Saves the expanded state of the node.
        /// </summary>
        /// <param name="node">Specifies node to change.</param>
        void SaveExpandedState(ITreeRecordViewModel node);
        
        /// <summary>
        /// Sets expansion of the specified record and all its descendants.
        /// </summary>
        /// <param name="records">Specifies records to expand or collapse.</param>
        /// <param name="isExpanded">Specifies whether to be expanded.</param>
        void SetExpandedState(IReadOnlyArray<IRecord> records, Boolean isExpanded);
       
        /// <summary>
        /// Gets the context settings.
        /// </summary>
        MediaTreeSettings Settings { get; }

        /// <summary>
        /// Gets the node registry for this context.
        /// </summary>
        IMediaTreeNodeRegistry Nodes { get; }

        
        /// <summary>
        /// Gets the display name.
        /// </summary>
        string DisplayName { get; }
    }

    /// <summary>
    /// The context of a media tree whose root lists records of <typeparamref name="TRootData"/>.
    /// </summary>
    public interface IMediaTreeContextBase<TRootData> : IMediaTreeContext,
        ITreeContext<ITreeRecordRootViewModel, TRootData, ITreeRecordViewModel>
        where TRootData : class, ICaseRecord
    {
    }
}
