namespace OblaRo.Presentation.Composition;

using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Models;
using OblaRo.ViewModels.Presentation;

/// <summary>
/// Pure queries over presentation state that gate on-air-only behaviour:
/// what the viewer shows during rundown, and which transitions of
/// designation content a composition change carries. Kept here so they stay
/// testable without a live player.
/// </summary>
public static class OnAirPolicies
{
	/// Whether the viewer currently shows the designation list as its content.
	public static bool ViewerShowsDesignationList(IPresentationContext presentation)
	{
		IScriptRecord? script;

		// The viewer's own playlist wins: a designation script there counts as showing the list
		// even when the composed scene does not.
		if (presentation.TryGetViewerPlaylist(out Playlist? _, out script, out int _)
			&& script is DesignationScript)
		{
			return true;
		}

		// Falls back to the composed scene; a host that is not an ICompositionHost yields a null
		// composition for the reader to judge.
		return PresentationSceneReader.ShowsDesignationListScene(((ICompositionHost?)presentation.Viewer.ContentHost)?.State.Composition);
	}

	/// The transcript-relevant content of a presentation composition.
	public readonly record struct DesignationContent(bool HasDesignationContent, bool ShowsDesignationList);

	/// Content transitions between two snapshots.
	public readonly record struct DesignationContentEdges(
		bool DesignationContentLanded,
		bool DesignationContentLeft,
		bool DesignationListLanded)
	{
		public bool IsNone => !DesignationContentLanded && !DesignationContentLeft && !DesignationListLanded;
	}

	/// What a presentation composition is showing, as the transcript-relevant subset.
	public static DesignationContent ReadDesignationContent(Composition composition)
	{
		// The empty composition reads as no content and no list, so a change to or from it
		// produces edges like any other.
		if (composition == Composition.Empty)
		{
			return default;
		}

		// Either a designation video or a transcript band anywhere in the tree counts; one match
		// is enough.
		bool hasDesignationContent = composition.Root.FindFirstVisual(
			static visual =>
			{
				string? head = visual.Key.Head;
				return head is "designationVideo" or "transcriptBand";
			}) is not null;

		return new DesignationContent(
			hasDesignationContent,
			PresentationSceneReader.ShowsDesignationListScene(composition));
	}

	/// Transitions from `previous` to `current` — landing announces, losses release.
	public static DesignationContentEdges CompareDesignationContent(DesignationContent previous, DesignationContent current)
	{
		// Each edge fires only on a change between snapshots, so comparing a snapshot with itself
		// always yields IsNone.
		return new DesignationContentEdges(
			DesignationContentLanded: current.HasDesignationContent && !previous.HasDesignationContent,
			DesignationContentLeft: !current.HasDesignationContent && previous.HasDesignationContent,
			DesignationListLanded: current.ShowsDesignationList && !previous.ShowsDesignationList);
	}
}
