/*
 * Records the outcome of one transcript sync run: who ran it and when, how long it took, which
 * transcript and video ranges were matched, a set of line counts, and a score.
 * FillSerializableFields registers every property under its own name, so the whole result is read
 * and written through the serializer. Nullable members stay null until a run fills them, while the
 * plain int counts and Score default to zero and the two strings default to empty.
 */
namespace OblaRo.Models;

/// <summary>
/// Captures the outcome data from a single transcript sync run.
/// </summary>
public class TranscriptSyncInfo : SerializableObject<TranscriptSyncInfo>
{
	public TranscriptSyncInfo()
		: base(default)
	{
	}

	protected override void FillSerializableFields(IDataFields fields)
	{
		// The base class's fields are registered before this type's seventeen.
		base.FillSerializableFields(fields);

		// The list names every property of the class. A property added later must also be added
		// here, or it is not registered for serialization.
		fields.ForType<TranscriptSyncInfo>()
			.Add("SynchedBy", r => r.SynchedBy, (r, v) => r.SynchedBy = v)
			.Add("SynchedByVersion", r => r.SynchedByVersion, (r, v) => r.SynchedByVersion = v)
			.Add("SynchedOn", r => r.SynchedOn, (r, v) => r.SynchedOn = v)
			.Add("SynchedTranscriptRange", r => r.SynchedTranscriptRange, (r, v) => r.SynchedTranscriptRange = v)
			.Add("SynchedVideoRange", r => r.SynchedVideoRange, (r, v) => r.SynchedVideoRange = v)
			.Add("SynchRuntime", r => r.SynchRuntime, (r, v) => r.SynchRuntime = v)
			.Add("SynchRate", r => r.SynchRate, (r, v) => r.SynchRate = v)
			.Add("SynchableLineCountInRange", r => r.SynchableLineCountInRange, (r, v) => r.SynchableLineCountInRange = v)
			.Add("MaxContiguousSkippedLineCount", r => r.MaxContiguousSkippedLineCount, (r, v) => r.MaxContiguousSkippedLineCount = v)
			.Add("MaxContiguousSkippedLineRange", r => r.MaxContiguousSkippedLineRange, (r, v) => r.MaxContiguousSkippedLineRange = v)
			.Add("SynchedLineCount", r => r.SynchedLineCount, (r, v) => r.SynchedLineCount = v)
			.Add("SkippedLineCount", r => r.SkippedLineCount, (r, v) => r.SkippedLineCount = v)
			.Add("UnsynchedBeginLineCount", r => r.UnsynchedBeginLineCount, (r, v) => r.UnsynchedBeginLineCount = v)
			.Add("UnsynchedEndLineCount", r => r.UnsynchedEndLineCount, (r, v) => r.UnsynchedEndLineCount = v)
			.Add("TotalLineCount", r => r.TotalLineCount, (r, v) => r.TotalLineCount = v)
			.Add("SynchableLinePercent", r => r.SynchableLinePercent, (r, v) => r.SynchableLinePercent = v)
			.Add("Score", r => r.Score, (r, v) => r.Score = v);
	}

	// ---------------------------------------------------------------------
	// Run metadata
	// ---------------------------------------------------------------------

	public string SynchedBy { get; set; } = string.Empty;

	public string SynchedByVersion { get; set; } = string.Empty;

	// ---------------------------------------------------------------------
	// Timestamps & durations
	// ---------------------------------------------------------------------

	public DateTime? SynchedOn { get; set; }

	/// <summary>
	/// This is nullable, unlike Score and the plain int counts, so a missing runtime can be told
	/// apart from a zero one.
	/// </summary>
	public TimeSpan? SynchRuntime { get; set; }

	public float? SynchRate { get; set; }

	// ---------------------------------------------------------------------
	// Resulting ranges
	// ---------------------------------------------------------------------

	public PageLineRange? SynchedTranscriptRange { get; set; }

	/// <summary>
	/// This is the counterpart of SynchedTranscriptRange, held as a time range rather than a
	/// page-line range.
	/// </summary>
	public TimeRange? SynchedVideoRange { get; set; }

	// ---------------------------------------------------------------------
	// Line counts
	// ---------------------------------------------------------------------

	public int SynchableLineCountInRange { get; set; }

	/// <summary>
	/// Together with MaxContiguousSkippedLineRange, this describes the same longest run of skipped
	/// lines. The count is a plain int, so it reads zero when nothing was recorded, while the range
	/// stays null.
	/// </summary>
	public int MaxContiguousSkippedLineCount { get; set; }

	public PageLineRange? MaxContiguousSkippedLineRange { get; set; }

	public int? SynchedLineCount { get; set; }    // lines within range and synchable
	public int? SkippedLineCount { get; set; }   // lines within range but not synchable

	// ---------------------------------------------------------------------
	// Line diagnostics
	// ---------------------------------------------------------------------

	public int? UnsynchedBeginLineCount { get; set; }

	public int? UnsynchedEndLineCount { get; set; }

	public int? TotalLineCount { get; set; }

	/// <summary>
	/// The value is set directly rather than computed from the line counts anywhere in this class.
	/// </summary>
	public float? SynchableLinePercent { get; set; }

	// ---------------------------------------------------------------------
	// Score
	// ---------------------------------------------------------------------

	public float Score { get; set; }
}
