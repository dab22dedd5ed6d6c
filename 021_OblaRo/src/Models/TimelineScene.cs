using System.Diagnostics.CodeAnalysis;
using OblaRo.Extensions;
using OblaRo.Settings;

namespace OblaRo.Models;

/// <summary>
/// Represents a single event in a timeline, backed by attributes
/// for display title, date, color, and description.
/// </summary>
public class TimelineScene : SceneBase<TimelineScene, TimelineSceneAttributes, TimelineScript>
{
	public TimelineScene([DisallowNull] IDataContext dataContext)
		: base(MediaType.TimelineScene, dataContext)
	{
	}

	public override string GetLabel(IMediaLabelSettings? labelSettings = null)
	{
		// Without settings, defaults are built afresh on every call.
		if (labelSettings == null)
		{
			var settings = new MediaTreeSettings();
			settings.SetDefaults();
			labelSettings = settings;
		}

		var info = this.GetTimelineInfo();
		var attachment = Attachment;

		// An undated or unattached event falls back to the base label.
		if (!info.DateRange.IsValid || attachment == null)
		{
			return base.GetLabel(labelSettings);
		}

		var label = info.DateRange.Begin.ToTranscriptDateTimeString();

		// The title may be the attachment's name, Bates number or barcode when no title attribute
		// is set.
		return $"{Barcode} ({label} - {info.Title})";
	}

}
