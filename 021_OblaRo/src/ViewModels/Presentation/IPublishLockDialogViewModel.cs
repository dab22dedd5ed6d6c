/*
 * Declares a publish lock dialog for a set of records that returns a PublishLockDialogResult.
 */
namespace OblaRo.ViewModels.Presentation
{
	public interface IPublishLockDialogViewModel : IDialogViewModel<PublishLockDialogResult>
	{
		Task AdmitL1AndContinue();
		IReadOnlyArray<IMediaRecord> RecordsToPublish { get; set; }
	}
}
