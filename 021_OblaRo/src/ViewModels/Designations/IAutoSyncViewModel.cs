using OblaRo.Models;

namespace OblaRo.ViewModels.Designations
{
    public interface IAutoSyncViewModel : IViewModel, ICanUndo
    {
        /// <summary>
        /// StartSync and StopSync return Tasks; an unawaited call leaves their exceptions
        /// unobserved.
        /// </summary>
        Task StartSync();
        Task StopSync();
        Task Refresh();

        /// <summary>
        /// Nullable, so callers must allow for no deposition being selected.
        /// </summary>
        Deposition? SelectedDeposition { get; }
        ITranscriptSyncherViewModel SyncherModel { get; }

        AutoSyncStatus Status { get; }

        /// <summary>
        /// Override for IsProSyncStoreVisible. When non-null, takes precedence over RefreshAvailableActions.
        /// Used by DesignationEditorViewModel which always shows the store via its outer pane.
        /// </summary>
        bool? IsProSyncStoreVisibleOverride { get; set; }
    }
}
