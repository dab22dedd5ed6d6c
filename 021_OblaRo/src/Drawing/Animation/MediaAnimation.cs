/*
 * Loads a media record into the script canvas as a scene animation. It asks the media provider for
 * drawings, drives the scene timeline from the first audiovisual drawing's timeline, and adds a
 * media element wrapping those drawings to the canvas. OnLoad and OnUnload form a pair: OnUnload
 * removes the element, releases its reference and resets both timelines. Auto-advance is stored on
 * the record's attributes when the record is a scene record.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.Drawing.Animation;

public class MediaAnimation : SceneAnimation, IMediaAnimation
{
	
	/// <summary>
	/// The animation is placed at the record's own time range shifted by offset.
	/// </summary>
	public MediaAnimation(ISceneRecord record, TimeSpan offset, int index, ScriptCanvas container)
		: this(record, record.TimeRange.Offset(offset), index, container)
	{
	}

	public MediaAnimation(IMediaRecord record, TimeRange range, int index, ScriptCanvas container)
		: base(range, index, container)
	{
		// SceneRecord is null when the record is not a scene record, and IsAutoAdvance then uses
		// the base storage.
		SceneRecord = record as ISceneRecord;
		Record = record;
	}

	protected override async Task OnLoad(ICaseContext caseContext, CancellationToken token = default(CancellationToken))
	{
		var task = CanvasContext.MediaProvider.GetMediaDrawings([Record], false, CanvasContext, token);
		var drawings = await task;
		if (drawings.Count != 0)
		{
			var audiovisual = drawings.OfType<AudiovisualDrawing>().FirstOrDefault();

			var timeline = audiovisual?.Timeline;
			// Without a usable media timeline, a new timeline spanning the scene's duration (zero
			// if there is none) is created in its place and exposed as WaitTimeline.
			if (timeline is null || audiovisual?.HasFailedMedia == true)
			{
				timeline = new Timeline(true, new TimeRange(TimeSpan.Zero, SceneRecord?.Duration ?? TimeSpan.Zero));
				WaitTimeline = timeline;
			}

			var audioVisualDuration = audiovisual?.RecordSet.MediaRecord as IHasDuration;
			// When the media record has a duration, its own range is used instead of the
			// timeline's total range.
			var sourceRange = audioVisualDuration?.TimeRange ?? timeline.TotalRange;

			await SetSceneTimelineSource(timeline, sourceRange);

			var container = new MediaContainer(CanvasContext);
			container.Panes.SetItems(drawings.SelectToReadOnly(d => { var p = new MediaPane(); p.Children.Add(d); return p; }));

			var range = Range;
			var mediaEl = new MediaElement(range.Begin, container, true, false, Canvas.CanvasContext);
			// The reference is taken before the element is stored and added to the canvas.
			// OnUnload undoes this in reverse, removing the element from the canvas before
			// releasing the reference.
			await mediaEl.AddReference();

			this.MediaEl = mediaEl;

			await Canvas.Elements.Add(Canvas.MediaElementContainer, mediaEl);

			drawings.Clear();
		}
	}

	protected override async Task OnUnload()
	{
		var mediaEl = MediaEl;
		if (mediaEl is not null)
		{
			await Canvas.Elements.Remove(Canvas.MediaElementContainer, mediaEl);
			await mediaEl.RemoveReference();
		}
		MediaEl = null;
		Timeline = new Timeline();
		SceneTimeline.Source = new Timeline();
	}

	protected virtual async Task SetSceneTimelineSource(ITimeline timeline, TimeRange sourceRange)
	{
		await timeline.Pause();

		timeline.ResetCueRange();
		if (!await timeline.Seek(sourceRange.Begin, TimelineSeekOrigin.Begin))
			Log.Error("Failed to seek to the specified position in the scene.");

		// For a source range of 5s to 12s, the cue range becomes 5s to 11.99s.
		timeline.CueRange = new TimeRange(sourceRange.Begin, sourceRange.End.Subtract(TimeSpan.FromMilliseconds(10)));

		// The offset, duration and source are set inside one suspension scope. For the 5s to 12s
		// range, the offset is -5s and the duration is 7s.
		using(SceneTimeline.BeginNotifySuspensionScope())
		{
			var offset = sourceRange.Begin.Negate();
			SceneTimeline.SetOffset(offset, sourceRange.Duration);
			SceneTimeline.Source = timeline;
		}
		
		// If the scene position does not read zero once the source is attached, the source is
		// seeked to the range start again.
		if (!SceneTimeline.Position.IsEquivalent(TimeSpan.Zero))
		{
			if (!await timeline.Seek(sourceRange.Begin, TimelineSeekOrigin.Begin))
				Log.Error("Failed to seek to the specified position in the scene.");
		}
	}

	public override bool IsAutoAdvance
	{
		get => HasSceneRecord
			? SceneRecord?.Attributes?.IsAutoAdvance ?? false
			: base.IsAutoAdvance;
		set
		{
			if (HasSceneRecord)
			{
				SceneRecord!.GetAttributes().IsAutoAdvance = value;
				return;
			}
			base.IsAutoAdvance = value;
		}
	}

	private ScriptElement? MediaEl
	{
		get;
		set;
	}

	protected bool HasSceneRecord => SceneRecord is not null;
	protected ISceneRecord? SceneRecord
	{
		get;
	}

	public ITimeline? WaitTimeline
	{
		get;
		protected set;
	}
	
	public IMediaRecord Record
	{
		get;
	}

	/// <summary>
	/// True when this animation's index is that of the script's last child.
	/// </summary>
	public bool IsLastInScript => Index == Canvas.Script.ChildCount - 1;
	public bool DidAutoAdvanceTo { get; set; }
}
