using OblaRo.Drawing;

namespace OblaRo.Models;

public static class TimelineSceneExtensions
{
	// ── Legibility constants ────────────────────────────────────

	/// <summary>
	/// Minimum perceived brightness required to use black text.
	/// Below this threshold, white text is used for readability.
	/// </summary>
	private const float TextBrightnessThreshold = 0.66f;

	/// <summary>
	/// Target relative luminance headroom when the background is dark.
	/// Computed as <c>(1 − Y) × ratio</c> so that brighter backgrounds
	/// produce smaller lighten steps, avoiding over-saturation toward white.
	/// </summary>
	private const float SecondaryColorLuminanceLightenRatio = 0.66f;

	/// <summary>
	/// Luminance scale factor for darkening when the background is light.
	/// Negative value applied as a direct multiplier on the background
	/// luminance, ensuring meaningful contrast regardless of how close
	/// the base color already is to white.
	/// </summary>
	private const float SecondaryColorLuminanceDarkenRatio = -0.33f;

	// ── Color ───────────────────────────────────────────────────

	/// <summary>
	/// Returns black or white, whichever has higher visual contrast against
	/// the given color's background, using the C# Color perceived brightness
	/// threshold (~0.66).
	/// </summary>
	public static Color GetTitleTextColor(this ITimelineSceneInfo info)
	{
		// A brightness exactly at the threshold gets black text.
		return info.Color.GetPerceivedBrightness() >= TextBrightnessThreshold
			? Colors.Black
			: Colors.White;
	}

	/// <summary>
	/// Returns a lighter or darker variant of the given color to use as a
	/// secondary accent (bars, ticks). The goal is a meaningful relative
	/// luminance shift away from the background color — not a slight
	/// tint — so the accent reads as intentionally distinct.
	///
	/// <list type="bullet">
	/// <item>Dark background → lightens by a fraction of the available
	///       luminance headroom, targeting ~<see cref="SecondaryColorLuminanceLightenRatio"/>× of
	///       the gap to white.</item>
	/// <item>Light background → darkens by <see cref="SecondaryColorLuminanceDarkenRatio"/> × ΔY,
	///       achieving a comparable relative contrast gain.</item>
	/// </list>
	/// </summary>
	public static Color GetSecondaryColor(this ITimelineSceneInfo info)
	{
		float delta;

		// Same test as the title text: a background with white text gets a lighter accent, one
		// with black text a darker accent.
		if (info.Color.GetPerceivedBrightness() < TextBrightnessThreshold)
		{
			var headroom = 1f - info.Color.Luminance;
			// Example: luminance 0.4 gives headroom 0.6 and delta 0.396, so the accent targets
			// 0.796; for luminance in 0..1 it stays below 1.
			delta = headroom * SecondaryColorLuminanceLightenRatio;
			return info.Color.SetLuminance(info.Color.Luminance + delta);
		}

		// Example: luminance 0.9 gives delta −0.297, target 0.603; the result is 0.67 of the
		// original, never negative for non-negative luminance.
		delta = info.Color.Luminance * SecondaryColorLuminanceDarkenRatio;
		return info.Color.SetLuminance(info.Color.Luminance + delta);
	}

	// ── Timeline info ───────────────────────────────────────────

	public static ITimelineSceneInfo GetTimelineInfo(this TimelineScene scene)
		{
			// With a null scene every field keeps its default and SceneId is Empty; otherwise only
			// non-null attributes override defaults.
			var defaults = new TimelineSceneInfo();
			var attributes = scene?.GetAttributes();

			defaults.DateRange = attributes?.DateRange ?? defaults.DateRange;
			defaults.Color = attributes?.Color ?? defaults.Color;
			// Only null falls through, so an empty name still wins; the Bates number is tried only
			// for an IL2Media attachment.
			defaults.Title = attributes?.Title
				?? scene?.Attachment?.Name
				?? (scene?.Attachment as IL2Media)?.BatesNumber
				?? scene?.Attachment?.Barcode
				?? defaults.Title;
			defaults.Description = attributes?.Description ?? defaults.Description;
			defaults.Style = attributes?.Style ?? defaults.Style;
			defaults.SceneId = scene?.DatabaseId ?? DatabaseId.Empty;

			return defaults;
		}

		/// <summary>
		/// Aggregates min/max time range across all valid child scene ranges.
		/// Returns invalid range if no children have valid ranges.
		/// </summary>
		public static DateTimeRange GetDateRange(this TimelineScript script)
		{
			if (script.ChildCount == 0)
				return DateTimeRange.Empty;

			var ranges = script.Children
				.Select(c => c.GetDateRange())
				.Where(r => r.IsValid)
				.ToArray();

			// Min and Max throw on an empty sequence, so a script whose children all lack valid
			// ranges must return Empty here.
			if (ranges.Length == 0)
				return DateTimeRange.Empty;

			// Begin and end may come from different children, so the span covers gaps between
			// events.
			var begin = ranges.Min(r => r.Begin);
			var end = ranges.Max(r => r.End);

			return new(begin, end);
		}

		public static DateTimeRange GetDateRange(this TimelineScene scene)
			=> scene.GetTimelineInfo().DateRange;
}
