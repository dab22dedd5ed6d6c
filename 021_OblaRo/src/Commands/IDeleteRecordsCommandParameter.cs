/*
 * Adds read-only delete options to the records supplied through IRecordCommandParameter and
 * IHasRecords. The options cover file deletion, prompt and notification suppression, shared
 * annotations, notebook origin and selection advance.
 */
namespace OblaRo.Commands;

using Annotations;
using Collections;
using Data;
using Designations;
using Media;

public interface IDeleteRecordsCommandParameter : IRecordCommandParameter, IHasRecords
{
	bool DeleteFiles { get; }

	bool IsFileDeletionRequired { get; }

	bool SuppressConfirmationPrompt { get; }

	bool SuppressNotifications { get; }
	
	bool DoNotDeleteSharedAnnotations { get; }

	bool IsDeletingFromNotebook { get; }
	
	bool SuppressSelectionAdvance { get; }
}
