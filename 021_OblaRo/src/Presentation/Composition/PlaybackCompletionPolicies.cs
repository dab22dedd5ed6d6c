namespace OblaRo.Presentation.Composition;

using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.Media;
using OblaRo.Settings;

/// <summary>
/// Decides what a completed presenting media is worth and where each
/// presentation finds it. Kept as pure queries over presentation state so
/// the rule and the supersede re-checks it needs are testable without a
/// player.
/// </summary>
public static class PlaybackCompletionPolicies
{
	/// <summary>
	/// Whether a media whose playback range has ended should leave presentation:
	/// on air, the blank-when-completes preference is set and the content is
	/// video, audio or transcript.
	/// </summary>
	public static bool ClearsWhenPlaybackCompletes(
		MediaType? contentType,
		bool isPresenting,
		AudiovisualSettings audiovisuals)
	{
		// All three must hold; types outside video, audio and transcript never clear, even when
		// presenting with the preference set.
		return isPresenting
			&& audiovisuals.BlankScreenWhenPresentedDesignationCompletes
			&& (contentType is MediaType.Video or MediaType.Audio or MediaType.Transcript);
	}

	/// <summary>
	/// Mediae that have reached their playback end since <paramref name="previous"/> — stopped at their End now, running then.
	/// Only completion qualifies (<see cref="ViewerPublishPolicies.HasReachedEnd"/>): leaving a running transcript mid-scene is not.
	/// Empty (never null) when nothing completed.
	/// </summary>
	public static IReadOnlyList<SemanticKey> FindCompletedMedia(ClockSnapshot? previous, ClockSnapshot current)
	{
		List<SemanticKey>? completed = null;

		// With no earlier snapshot nothing can have gone from running to stopped, so the first
		// snapshot reports no completions.
		if (previous is not null)
		{
			foreach (PlaybackClockInfo clock in current.Clocks)
			{
				if (clock.Kind != ClockKind.Media
					|| clock.IsRunning
					|| !ViewerPublishPolicies.HasReachedEnd(clock))
				{
					continue;
				}

				// A clock absent from the previous snapshot is skipped: only a seen
				// running-to-stopped change counts as completion.
				PlaybackClockInfo? before = previous.FindMedia(clock.Key);
				if (before is not null && before.IsRunning)
				{
					(completed ??= []).Add(clock.Key);
				}
			}
		}

		// The list is allocated only on the first hit, so the common no-completion case allocates
		// nothing.
		return completed ?? [];
	}

	/// <summary>Whether <paramref name="mediaKey"/> has reached the end of its playback range — paused there, not mid-scene.</summary>
	public static bool IsStoppedAtEnd(ClockSnapshot clocks, SemanticKey mediaKey)
	{
		PlaybackClockInfo? clock = clocks.FindMedia(mediaKey);
		return clock is not null
			&& !clock.IsRunning
			&& ViewerPublishPolicies.HasReachedEnd(clock);
	}

	/// <summary>What kind of media the visual behind <paramref name="mediaKey"/> carries — <c>null</c> for anything that is not single media display.</summary>
	public static MediaType? ReadContentType(Composition composition, SemanticKey mediaKey)
	{
		Visual root = composition.Root;
		Visual? visual = root.FindFirstVisual(v => v.Key == mediaKey);

		// Visuals inside a linked container belong to their group and are never treated as single
		// media display.
		if (visual is null
			|| PresentationSceneReader.FindLinkedContainer(root, visual.Id) is not null)
		{
			return null;
		}

		// Without a containing pane that carries an index there is no pane display to read the
		// type from.
		if (PresentationSceneReader.FindContainingPane(root, visual.Id)?.Key.TryGetPaneIndex(out int paneIndex) != true)
		{
			return null;
		}

		return PresentationSceneReader.ReadPaneDisplay(composition, paneIndex)?.ContentInfo?.MediaType;
	}

	/// <summary>
	/// The visible video behind <paramref name="mediaKey"/> when it has finished,
	/// else <c>null</c>. Only single media display clears — visuals inside a
	/// <c>linked.N</c> subtree belong to their linked group.
	/// </summary>
	public static Visual? FindVideoToClear(Composition composition, SemanticKey mediaKey, bool isPresenting, AudiovisualSettings audiovisuals)
	{
		// A hidden root means nothing is on screen, so there is nothing to clear.
		if (composition is null || !composition.Root.IsVisible)
		{
			return null;
		}

		Visual? visual = composition.Root.FindFirstVisual(v => v.Key == mediaKey);

		if (visual is null
			|| !visual.IsVisible
			|| !ClearsWhenPlaybackCompletes(ReadContentType(composition, mediaKey), isPresenting, audiovisuals))
		{
			return null;
		}

		return visual;
	}

	/// <summary>
	/// The same video once the clock is running again and it is still
	/// hidden — i.e. the scene has moved on.
	/// </summary>
	public static Visual? FindVideoToRestore(Composition? composition, ClockSnapshot clocks, SemanticKey mediaKey, Id<Visual> clearedId)
	{
		PlaybackClockInfo? clock = clocks.FindMedia(mediaKey);

		if (clock is null || !clock.IsRunning)
		{
			return null;
		}

		Visual? visual = composition?.Root.FindFirstVisual(v => v.Key == mediaKey);

		// Restores only the exact visual that was cleared and only while it is still hidden; a
		// replaced visual with the same key is left alone.
		if (visual is null || visual.IsVisible || visual.Id != clearedId)
		{
			return null;
		}

		return visual;
	}
}
