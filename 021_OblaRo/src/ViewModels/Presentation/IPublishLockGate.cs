/*
 * Declares an async check of whether publishing may go ahead, within a case context.
 */
using OblaRo.Graphics.Composition;

namespace OblaRo.ViewModels.Presentation
{
	public interface IPublishLockGate
	{
		/// <summary>
		/// There are three overloads, for single records, record sets or one composition, and each
		/// returns a task of bool.
		/// </summary>
		Task<bool> CanPublish(
			IReadOnlyList<IMediaRecord> records,
			ICaseContext caseContext);

		Task<bool> CanPublish(
			IReadOnlyList<MediaRecordSet> media,
			ICaseContext caseContext);

		Task<bool> CanPublish(
			Composition content,
			ICaseContext caseContext);
	}
}
