/*
 * The states an auto-sync can be in, from unavailable to paused.
 */
namespace OblaRo.ViewModels.Designations
{
    public enum AutoSyncStatus
    {
        Unavailable,
        ReadyForActivation,
        Activated,
        Queued,
        Syncing,
        Cancelling,
        Pausing,
        Paused
    }
}
