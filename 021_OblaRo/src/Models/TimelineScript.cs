using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Models;

/// <summary>
/// A document containing an ordered collection of timeline events.
/// Each <see cref="TimelineScene"/> child carries its own date and display info.
/// </summary>
public class TimelineScript : ScriptBase<TimelineScript, TimelineScene>
{
	public TimelineScript([DisallowNull] IDataContext dataContext)
		: base(MediaType.TimelineScript, dataContext)
	{
	}

	/// <summary>
	/// A timeline event may attach to any record except null, links, deposition segments,
	/// depositions or another scene record.
	/// </summary>
	public override bool CanChildHaveAttachment(IMediaRecord? record)
		=> record != null && record is not Link and not DepositionSegment and not ISceneRecord and not Deposition;
}
