/*
 * Stores a timeline scene's optional date range, color, title, description and style, and
 * registers each with the serializer after the base scene fields.
 */
using OblaRo.Drawing;

namespace OblaRo.Models;

public class TimelineSceneAttributes : SceneAttributes<TimelineSceneAttributes>
{
	// ── Serialization ──

	protected override void FillSerializableFields(IDataFields fields)
	{
		base.FillSerializableFields(fields);

		fields.ForType<TimelineSceneAttributes>()
			.Add("DateRange", r => r.DateRange, (r, v) => r.DateRange = v)
			.Add("Color", r => r.Color, (r, v) => r.Color = v)
			.Add("Title", r => r.Title, (r, v) => r.Title = v)
			.Add("Description", r => r.Description, (r, v) => r.Description = v)
			.Add("Style", r => r.Style, (r, v) => r.Style = v)
			;
	}

	// ── Properties ──

	public DateTimeRange? DateRange { get; set; }

	/// <summary>
	/// Any property left null here is replaced by TimelineSceneInfo's default when GetTimelineInfo
	/// builds the scene's info.
	/// </summary>
	public Color? Color { get; set; }

	public string? Title { get; set; }

	public string? Description { get; set; }

	public TimelineItemStyle? Style { get; set; }
}
