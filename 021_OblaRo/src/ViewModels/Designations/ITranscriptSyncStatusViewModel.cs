/*
 * Adds no members to IDockableViewModel; it only gives a distinct type.
 */
namespace OblaRo.ViewModels.Designations;

public interface ITranscriptSyncStatusViewModel : IDockableViewModel
{
}
