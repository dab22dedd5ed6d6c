/*
 * Extension helpers that check drawings for media content, style features, removal and mask state,
 * and hold references on the media that drawings use. HoldMediaReference collects media from each
 * drawing's child and descendant relations, both direct media and media held by a fill brush. It
 * adds a reference to each and returns a DeferredAction that removes them.
 */
using System.Linq;
using OblaRo.Collections;
using OblaRo.Drawing.Effects;
using OblaRo.Drawing.Shapes;
using OblaRo.Models;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Utils;

namespace OblaRo.Drawing;

public static class DrawingExtensions
{
	public static bool HasAudiovisualContent(this ICanvasDrawing c)
	{
		// A null drawing reports no content instead of throwing.
		if (c == null) return false;
		return c.Children.DescendantMediaDrawings.OfType<AudiovisualDrawing>()
			.Select(a => a.RecordSet.MediaSourceRecord)
			.OfType<AudiovisualSegment>()
			.Any();
	}

	public static bool HasDepositionContent(this ICanvasDrawing c)
	{
		if (c == null) return false;
		return c.Children.DescendantMediaDrawings.OfType<AudiovisualDrawing>()
			.Select(a => a.RecordSet.MediaSourceRecord)
			.OfType<DepositionSegment>()
			.Any();
	}

	public static async Task<IDisposable> HoldMediaReference(this IReadOnlyArray<CanvasDrawing> drawings)
	{
		// Null or empty input returns early without touching any media.
		if (drawings is null or { Count: 0 })
			return new Disposable();

		var media = new List<IMedia>();

		foreach (var f in drawings)
		{
			media.AddRange(f.FindRelations<CanvasDrawing>(RelationScope.Children | RelationScope.Descendants)
								.Select(i => i.Media)
								.WhereNotNull());
			media.AddRange(f.FindRelations<CanvasDrawing>(RelationScope.Children | RelationScope.Descendants)
								.Select(i => (i.Style as FilledStyle)?.Fill as MediaBrush)
								.Select(m => m?.Media)
								.WhereNotNull());
		}

		// Dedupe before referencing, since the same media can be reached through several drawings
		// or both directly and through a fill.
		media.Dedupe();

		// If any AddReference faults, the await throws and no release action is returned.
		await Task.WhenAll(media.Select(i => i.AddReference()));

		return new DeferredAction(() =>
		{
			foreach (var i in media)
				i.RemoveReference().HandleFaulted();
		});

	}

	public static bool HasShadow(this CanvasDrawing i) => i
			.Effects.OfType<DropShadowEffect>().Any();

	public static bool IsBlended(this CanvasDrawing i) => i
			.Style.BlendMode != BlendMode.Normal;

	/// <summary>
	/// A missing stroke gives thickness 0, so HasStroke is false; a positive thickness within
	/// tolerance of 0 also counts as no stroke.
	/// </summary>
	public static bool HasStroke(this CanvasDrawing i) => GetStrokeThickness(i).IsGreaterThanAndNotEquivalent(0f, Tolerance.DefaultOffset);

	public static Brush GetFill(this CanvasDrawing d) => (d?.Style as FilledStyle)?.Fill;

	public static Stroke GetStroke(this CanvasDrawing d) => (d?.Style as StrokedStyle)?.Stroke;

	public static float GetStrokeThickness(this CanvasDrawing d) => GetStrokeThickness(d, out _);

	public static float GetStrokeThickness(this CanvasDrawing d, out StrokeJointStyle jointStyle)
	{
		var stroke = GetStroke(d);
		// Without a stroke, the joint style is reported as Angled.
		jointStyle = stroke?.JointStyle ?? StrokeJointStyle.Angled;

		return stroke?.Thickness ?? 0f;
	}

	public static bool HasFill(this CanvasDrawing d) => GetFill(d) is not null;

	public static bool IsRemovingSelfOrAncestor(this ICanvasDrawing d) => d.FindAncestors<ICanvasDrawing>(a => a.IsRemoving).Count > 0;

	public static bool IsMasked(this ICanvasDrawing d)
	{
		var mask = d.Mask;
		var shape = d.Shape;
		// A mask only counts when one exists and is equivalent to the drawing's own shape.
		return mask is not null && mask.IsEquivalent(shape);
	}
}
