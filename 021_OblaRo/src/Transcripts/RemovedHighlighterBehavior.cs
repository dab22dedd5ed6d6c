/*
 * Immutable value describing what happens to scenes tied to a removed highlighter: cancel the
 * removal, no scenes associated, delete them, or reassign them to another highlighter id. The
 * private constructor rejects combinations setting more than one choice, so values come from the
 * four factories.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Transcripts;

/// <summary>
///   Describes the behavior of associated scenes when removing a highlighter.
/// </summary>
public readonly struct RemovedHighlighterBehavior
{
	/// <summary>
	/// Stored inverted, so a default-initialized struct reports Cancel as true, with Associated
	/// null.
	/// </summary>
	private readonly bool _doNotCancel;

	private RemovedHighlighterBehavior( bool cancel, bool delete, int? reassignTo, IReadOnlyArray<ISceneRecord> associated )
	{
		var any = reassignTo.HasValue;

		// Setting none of the three is allowed; FromNoneAssociated relies on this.
		if (
			( cancel && delete ) ||
			( cancel && any ) ||
			( delete && any ) )
		{
			throw new ArgumentException( "Must set at most one of cancel, delete, or reassignTo." );
		}

		_doNotCancel = !cancel;
		Associated = associated;
		DeleteAssociated = delete;
		ReassignAssociatedToHighlighterId = reassignTo;
	}

	public static RemovedHighlighterBehavior FromCancel() => new(
			cancel: true,
			delete: false,
			reassignTo: null,
			associated: ReadOnlyArray<ISceneRecord>.Empty );

	public static RemovedHighlighterBehavior FromNoneAssociated() => new(
			cancel: false,
			delete: false,
			reassignTo: null,
			associated: ReadOnlyArray<ISceneRecord>.Empty );

	public static RemovedHighlighterBehavior FromDeleteAssociated( IReadOnlyArray<ISceneRecord> associated ) => new(
			cancel: false,
			delete: true,
			reassignTo: null,
			associated: associated );

	public static RemovedHighlighterBehavior FromReassignAssociated( int highlighterId, IReadOnlyArray<ISceneRecord> associated ) => new(
			cancel: false,
			delete: false,
			reassignTo: highlighterId,
			associated: associated );

	public bool Cancel => !_doNotCancel;
	public IReadOnlyArray<ISceneRecord> Associated { get; }
	public bool DeleteAssociated { get; }
	public int? ReassignAssociatedToHighlighterId { get; }
}
