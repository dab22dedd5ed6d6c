using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Commands;
using OblaRo.Presentation.Composition;
using static OblaRo.Graphics.Layout;

namespace OblaRo.Presentation.Commands;

/// <summary>Show or hide the transcript band, with the docs area beside it taking whatever width is left.</summary>
/// <remarks>Flips the band's visibility, moves the docs area to its new home (beside the band, or full when the band is hidden)
/// and remaps the video's layout and its layout patches from the area the timeline had at each moment to that new home.
/// Earlier band visibility patches and docs area layout patches are removed from the tracks. When no band is found the
/// command is not applicable and nothing changes.</remarks>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ICompositionCommandHandler<SetTranscriptBandVisibilityCommand>))]
public sealed class SetTranscriptBandVisibilityHandler : ICompositionCommandHandler<SetTranscriptBandVisibilityCommand>
{
	/// <inheritdoc />
	public bool TryApply(OblaRo.Graphics.Composition.Composition composition, SetTranscriptBandVisibilityCommand command, [NotNullWhen(true)] out OblaRo.Graphics.Composition.Composition? result)
	{
		result = null;
		VisualBuilder builder = VisualBuilder.FromVisual(composition.Root);

		// Only the first visual keyed "transcriptBand" is changed; any later ones are left alone.
		VisualBuilder? band = builder.FindFirstVisual(static v => v.Key.Head == "transcriptBand");
		if (band is null) return false;
		band.IsVisible = command.IsVisible;

		var tracks = composition.Tracks;
		// Docs and video are looked up only among the band's siblings, so an area elsewhere in the
		// tree is never moved.
		VisualBuilder? docs = band.Parent?.Children.FirstOrDefault(static c => c.Key.Head == "designationDocs");
		VisualBuilder? video = band.Parent?.Children.FirstOrDefault(static c => c.Key.Head == "designationVideo");
		// A band that is shown but has no anchored layout gives nothing to sit beside, so the area
		// falls back to full.
		Anchored revealed = command.IsVisible && band.Layout is Anchored anchored
			? DesignationLayouts.ContentAreaBeside(anchored)
			: Anchored.Full;

		// The docs area's home over time, read off its own layout patches before they are removed below.
		List<(TimeSpan Position, Anchored Area)>? areas = docs is null ? null : AreaTimeline(tracks, docs.Id, docs.Layout as Anchored);

		// The band's visibility patches and the docs area's layout patches give way to the new state.
		tracks = StripBandAndDocEvents(tracks, band.Id, docs?.Id);

		// A docs area whose layout isn't anchored keeps its layout, and then the video is not
		// remapped either.
		if (docs?.Layout is Anchored area)
		{
			docs.Layout = revealed;
			if (video is not null)
			{
				if (video.Layout is Anchored from)
					video.Layout = DesignationLayouts.Remap(from, area, revealed);
				// areas is non-null here because docs was found, and AreaTimeline ran for it.
				tracks = Remap(tracks, video.Id, areas!, revealed);
			}
		}
		result = composition with { Root = builder.Build(), Tracks = tracks };
		return true;
	}

	/// <summary>The docs area's home as a function of position: its initial layout, then (position, area) at each layout patch.</summary>
	private static List<(TimeSpan Position, Anchored Area)> AreaTimeline(ImmutableArray<Track> tracks, Id<Visual> docsId, Anchored? initial) =>
	[
		(TimeSpan.MinValue, initial ?? Anchored.Full),
		.. tracks.SelectMany(static t => t.Events).Where(e => IsLayoutPatch(e, docsId)).OrderBy(static e => e.Position).Select(e => (e.Position, (Anchored)e.Patch.Layout!)),
	];

	/// <summary>Where the docs area *was* at <paramref name="position"/> — the last recorded home at or before it.</summary>
	private static Anchored AreaAt(List<(TimeSpan Position, Anchored Area)> areas, TimeSpan position)
	{
		// The first entry sits at TimeSpan.MinValue, so a position before every patch still gets
		// the initial layout.
		var home = areas[0].Area;
		// Entries are sorted by position, so the last match is the latest home; at equal positions
		// the later entry wins.
		foreach (var (at, area) in areas) if (at <= position) home = area;
		return home;
	}

	/// <summary>Removes every visibility patch of the band and every layout patch of the docs area; the tracks themselves stay.</summary>
	private static ImmutableArray<Track> StripBandAndDocEvents(ImmutableArray<Track> tracks, Id<Visual> bandId, Id<Visual>? docsId)
	{
		// The builder is made only when a track actually changes, so with nothing to strip the
		// same array comes back.
		ImmutableArray<Track>.Builder? builder = null;
		for (int i = 0; i < tracks.Length; i++)
			if (tracks[i].Events.Any(e => Wanted(e) || (docsId is { } id && IsLayoutPatch(e, id))))
			{
				(builder ??= tracks.ToBuilder())[i] = tracks[i] with { Events = ImmutableCollectionsMarshal.AsImmutableArray(tracks[i].Events.Where(e => !Wanted(e)).ToArray()) };
			}
		return builder?.ToImmutable() ?? tracks;

		// Only the band's visibility is dropped; a band patch that also sets layout or other
		// fields is removed whole.
		bool Wanted(TrackEvent e) => (e.Patch.VisualId == bandId && e.Patch.IsVisible is not null) || (docsId is { } id && IsLayoutPatch(e, id));
	}

	private static ImmutableArray<Track> Remap(ImmutableArray<Track> tracks, Id<Visual> visualId, List<(TimeSpan Position, Anchored Area)> areas, Anchored to)
	{
		ImmutableArray<Track>.Builder? builder = null;
		for (int i = 0; i < tracks.Length; i++)
		{
			var track = tracks[i];
			bool changed = false;
			var events = new List<TrackEvent>(track.Events.Length);
			foreach (var e in track.Events)
			{
				if (!IsLayoutPatch(e, visualId))
				{
					events.Add(e); // no layout patch for this visual: untouched
					continue;
				}
				var initial = (Anchored)e.Patch.Layout!;
				// Each patch is remapped from the area the docs had at that patch's moment, not
				// from the area right now.
				var remapped = DesignationLayouts.Remap(initial, AreaAt(areas, e.Position), to);
				// Keeping the original event lets an unchanged track stay the same instance.
				if (remapped.Equals(initial)) events.Add(e); // unchanged layout: keep the original event
				else { events.Add(e with { Patch = e.Patch with { Layout = remapped } }); changed = true; }
			}
			if (changed) (builder ??= tracks.ToBuilder())[i] = track with { Events = ImmutableCollectionsMarshal.AsImmutableArray(events.ToArray()) };
		}
		return builder?.ToImmutable() ?? tracks;
	}

	/// <summary>
	/// Layouts that aren't anchored don't count, so those patches are never stripped or remapped.
	/// </summary>
	private static bool IsLayoutPatch(TrackEvent trackEvent, Id<Visual> visualId) => trackEvent.Patch.VisualId == visualId && trackEvent.Patch.Layout is Anchored;
}
