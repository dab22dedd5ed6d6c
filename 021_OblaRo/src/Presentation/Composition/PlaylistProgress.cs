using OblaRo.Graphics.Composition;
using OblaRo.Models;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Elapsed/remaining/completion for a playlist — the current scene and the
/// whole script, each in timeline terms: a scene's hold sits between it and
/// the next.
/// </summary>
public readonly record struct ScriptProgress(
	TimeSpan SceneElapsed,
	TimeSpan SceneDuration,
	TimeSpan ScriptElapsed,
	TimeSpan ScriptDuration)
{
	/// <summary>Time left in the current scene.</summary>
	public TimeSpan SceneRemaining => SceneDuration - SceneElapsed;

	/// <summary>Time left in the whole script.</summary>
	public TimeSpan ScriptRemaining => ScriptDuration - ScriptElapsed;

	/// <summary>The current scene's completion as 0–1.</summary>
	public float SceneFraction => Fraction(SceneElapsed, SceneDuration);

	/// <summary>The whole script's completion as 0–1.</summary>
	public float ScriptFraction => Fraction(ScriptElapsed, ScriptDuration);

	/// <summary>
	/// A zero or negative total gives 0 rather than dividing by zero; the result is not clamped to
	/// 1.
	/// </summary>
	private static float Fraction(TimeSpan value, TimeSpan total) =>
		total > TimeSpan.Zero
			? (float)(value.TotalSeconds / total.TotalSeconds)
			: 0f;
}

/// <summary>
/// Computes <see cref="ScriptProgress"/> from a script's scenes and the
/// scene-level cue clock — a pure function.
/// </summary>
public static class PlaylistProgress
{
	/// <summary>
	/// Progress through scene <paramref name="index"/>, measured against the
	/// primary media clock, or the cue clock when no media drives the scene:
	/// the clock's playback range when it has one, else its duration, else the
	/// scene's own. <paramref name="holdElapsed"/> is time already spent in
	/// the scene's hold. <c>false</c> when the index is out of range or no
	/// clock is available.
	/// </summary>
	/// <param name="playing">
	/// The playing scene, whose longest companion media retimes the progress;
	/// <c>null</c> when there is none.
	/// </param>
	public static bool TryCompute(
		IReadOnlyList<ISceneRecord> scenes,
		int index,
		ClockSnapshot? clocks,
		TimeSpan holdElapsed,
		out ScriptProgress progress,
		PlaylistScene? playing = null)
	{
		progress = default;

		// An out-of-range index yields no scene, so the call returns false instead of throwing.
		ISceneRecord? scene = index >= 0 && index < scenes.Count ? scenes[index] : null;
		PlaybackClockInfo? clock = clocks?.PrimaryMedia ?? clocks?.Cue;

		if (scene is null || clock is null)
		{
			return false;
		}

		// Position is measured from the range start: a range 10s–40s at position 25s gives 15s of
		// a 30s scene.
		TimeSpan sceneBegin = clock.PlaybackRange?.Begin ?? TimeSpan.Zero;
		TimeSpan sceneDuration = clock.PlaybackRange is { } sceneRange
			? sceneRange.Duration
			: clock.Duration ?? scene.Duration;
		TimeSpan elapsed = Clamp(clock.Position - sceneBegin, sceneDuration);

		SceneCompanionMedia? companion = playing?.LongestCompanion;
		// Companion retiming applies only with a non-empty companion range and a primary media
		// clock; a cue clock alone keeps the plain timing.
		if (companion is { Range.IsEmpty: false } && clocks?.PrimaryMedia is not null)
		{
			// Project the elapsed time onto the companion's stored timeline,
			// and prefer the companion's own clock while it is ahead of zero.
			float rate = playing!.Composition.MediaClockDriver is { } driver
				? OblaRo.Graphics.Composition.PlaylistScene.GetSavedRate(driver)
				: 1f;
			TimeSpan mediaProgress = SceneCompanionMedia.ToPlayedTime(elapsed, rate);

			// Scales played time by the companion's rate onto its stored timeline: 10s played at
			// rate 2 projects to 20s.
			double storedTicks = mediaProgress.Ticks * (double)companion.Rate;
			TimeSpan projected = TimeSpan.FromTicks((long)storedTicks);

			PlaybackClockInfo? member = clocks.FindMedia(companion.Key);
			TimeSpan projectedElapsed = member is not null
				? member.Position - companion.Range.Begin
				: TimeSpan.Zero;

			sceneDuration = companion.Range.Duration;
			// The companion's own position wins once it is past its range start; otherwise the
			// projection stands in.
			elapsed = Clamp(projectedElapsed > TimeSpan.Zero ? projectedElapsed : projected, sceneDuration);
		}

		TimeSpan sceneHold = scene.HoldAfterEnd;
		// A scene's extent includes its hold: a 30s scene with a 5s hold spans 35s.
		TimeSpan sceneExtent = sceneDuration + sceneHold;
		// Hold time is capped at the scene's hold, so a long wait never overshoots into the next
		// scene.
		TimeSpan sceneProgress = elapsed + Clamp(holdElapsed, sceneHold);
		TimeSpan scriptTotal = Total(scenes, scenes.Count);
		// Totals use each scene's stored duration, so a retimed current scene can disagree; the
		// clamp keeps the script position within the total.
		TimeSpan scriptProgress = Clamp(Total(scenes, index) + sceneProgress, scriptTotal);

		progress = new ScriptProgress(sceneProgress, sceneExtent, scriptProgress, scriptTotal);

		return true;
	}

	/// <summary>Playable length of the first <paramref name="count"/> scenes.</summary>
	public static TimeSpan Total(IReadOnlyList<ISceneRecord> scenes, int count)
	{
		TimeSpan total = TimeSpan.Zero;

		// A count beyond the list just sums every scene.
		for (int i = 0; i < count && i < scenes.Count; i++)
		{
			// Each scene adds its duration plus its hold, matching the per-scene extent.
			total += scenes[i].Duration + scenes[i].HoldAfterEnd;
		}

		return total;
	}

	private static TimeSpan Clamp(TimeSpan value, TimeSpan max) =>
		value < TimeSpan.Zero ? TimeSpan.Zero : value > max ? max : value;
}
