using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Media.Transcripts;
using OblaRo.Media;
using OblaRo.Media.Timelines;
using OblaRo.Presentation;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

/// <summary>
/// The video export pipeline: a <see cref="Playlist"/> in, one video file of its scenes, in order,
/// on disk.
/// </summary>
/// <remarks>
/// <para>
/// Scenes are composed first. Entries that compose to nothing or are too short to play are skipped
/// and reported.
/// </para>
/// <para>
/// Preflight is distinct from the scheduling. <see cref="Preflight"/> walks every scene's composition
/// for media paths and verifies each one exists and can be read <i>before</i> encoding starts. Every
/// missing source is one issue, grouped by file, naming the scenes that use it.
/// </para>
/// <para>
/// Each scene is then scheduled, placed on the programme's frame grid and rendered into its own
/// piece in a temporary folder. The pieces are concatenated into the output file.
/// </para>
/// </remarks>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IVideoExportPipeline))]
public class VideoExportPipeline : IVideoExportPipeline
{
	/// <param name="transcriptStreamer">A <see cref="Lazy{T}"/>: the streamer is created only
	/// once an export starts rendering.</param>
	public VideoExportPipeline(IPlaylistScheduler scheduler, ISceneRasterizer rasterizer,
			ITimelineRenderer renderer, IFileManager fileManager,
			Lazy<ITranscriptFrameStreamer> transcriptStreamer, IAudiovisualProbe probe)
	{
		_scheduler = scheduler;
		_rasterizer = rasterizer;
		_renderer = renderer;
		_fileManager = fileManager;
		_transcriptStreamer = transcriptStreamer;
		_probe = probe;
	}

	readonly IPlaylistScheduler _scheduler;
	readonly ISceneRasterizer _rasterizer;
	readonly ITimelineRenderer _renderer;
	readonly IFileManager _fileManager;
	readonly Lazy<ITranscriptFrameStreamer> _transcriptStreamer;
	readonly IAudiovisualProbe _probe;

	/// <param name="options">How playback material fits the frame and which frame rate is used.
	/// <see langword="null"/> is the defaults.</param>
	public async Task<VideoExportResult> Export(Playlist playlist, EncodingProfile profile,
		string outputPath, IExecutionStatus status, VideoExportOptions? options = null)
	{
		options ??= VideoExportOptions.Default;
		if (playlist.Entries.Length == 0)
			throw new ArgumentException("The playlist contains no scenes to export.", nameof(playlist));

		// A bare file name has no directory part, so no folder is created for it.
		var outputDirectory = Path.GetDirectoryName(outputPath);
		if (!string.IsNullOrEmpty(outputDirectory))
			_fileManager.EnsureFolder(outputDirectory);

		status.Message = "Composing scenes";
		var context = SceneComposeContext.Initial;
		var scenes = new List<PlaylistScene>(playlist.Entries.Length);
		var refused = new List<SceneExportIssue>();
		var refusedSlides = new List<SceneExportIssue>();
		var scenesAt = new List<int>();
		for (int i = 0; i < playlist.Entries.Length; i++)
		{
			var entry = playlist.Entries[i];
			var scene = await entry.ComposeScene(context, status.CancellationToken);
			// Each scene is composed with the linked media the previous one left, so composition
			// must run in playlist order.
			context = new SceneComposeContext { LinkedMedia = scene.LinkedMediaAtEnd };

			if (scene.Composition == Composition.Empty)
				refused.Add(new SceneExportIssue(i + 1, playlist.Entries.Length, entry.Label,
					"composes to nothing — its media is missing or could not be loaded"));
			else if (scene.Clock.Duration <= PlaylistOrchestrator.EndTolerance)
				refused.Add(new SceneExportIssue(i + 1, playlist.Entries.Length, entry.Label,
					$"is shorter than {PlaylistOrchestrator.EndTolerance.TotalMilliseconds:0} ms and is not played"));
			else
			{
				// A fixed-duration scene that paints nothing is still exported, as a blank canvas
				// for its duration, but it is reported.
				if (scene.Clock is SceneClock.Fixed
					&& !scene.Composition.Root.FindVisuals(v => v.Paints()).Any())
					refusedSlides.Add(new SceneExportIssue(i + 1, playlist.Entries.Length, entry.Label,
						"shows nothing — its media source could not be composed — and exports as a "
						+ "blank canvas for its duration"));
				scenes.Add(scene);
				// Maps each kept scene to its playlist index, so issues and timings use the
				// entry's own number and label even after skipped entries.
				scenesAt.Add(i);
			}
		}

		// Only when every entry was refused does the export fail, and the message lists every
		// reason.
		if (scenes.Count == 0)
			throw new ExportException("The playlist contains no exportable scenes: "
				+ string.Join("; ", refused.Select(r => r.ToString())) + ".");

		status.Message = "Checking media files";
		Preflight(playlist, scenes, scenesAt, Path.GetFileNameWithoutExtension(outputPath), status);

		// The frame rate is settled here, before the frame grid and the pipe sources read it.
		profile = ApplyFrameRatePolicy(profile, scenes, options.FrameRate);

		// The stage the scenes are scheduled into, and — when it is an inset — the profile that
		// scheduling uses. A still profile is full frame and untouched.
		var stage = profile.HasVideo
			? ExportStage.Fit(profile.Resolution, options.PresentationAspect)
			: ExportStage.Full(profile.Resolution);
		// Only scheduling sees the inset size; rendering and concatenation still get the full
		// profile.
		var renderProfile = stage.IsInset ? profile with { Resolution = stage.Size } : profile;

		var temp = new TempFolder(_fileManager);
		try
		{
			var transcripts = new Dictionary<string, ExportPipeSource>(StringComparer.Ordinal);
			var transcriptPaths = new Dictionary<string, string>(StringComparer.Ordinal);
			// The same transcripts dictionary is passed to the scheduler below.
			var pipeSources = new ExportPipeSourceProvider(transcripts,
				_transcriptStreamer.Value, _rasterizer, profile.FrameRate);

			// Share of the progress that the per-scene work takes; the rest is the concatenation.
			const float renderPrefix = 0.95f;
			var playedTotal = scenes.Sum(s => s.PlayedDuration.TotalSeconds);
			// Floored: with no measurable duration the scene shares below would divide by zero.
			playedTotal = Math.Max(1, playedTotal);

			var plans = new List<string>(scenes.Count);
			var renders = new List<RenderedScene>(scenes.Count);
			var sceneTimings = new List<SceneExportTiming>(scenes.Count);
			var elapsed = TimeSpan.Zero;
			// The programme's own frame clock: every video scene's piece lands on frame boundaries.
			var nextFrame = 0L;
			for (int i = 0; i < scenes.Count; i++)
			{
				// A scene with an entrance transition starts from its predecessor's last frame,
				// extracted from the predecessor's rendered piece.
				if (profile.HasVideo && i > 0 && scenes[i].EntranceTransition is { } carrier)
				{
					status.Message = "Preparing scene transitions";
					var hand = Path.Combine(temp.Path, $"scene-{i - 1:000}-final.png");
					// This needs the predecessor's piece already on disk, so scenes must render
					// one after another.
					await _renderer.ExtractLastFrame(plans[i - 1], hand, status.ToEmptyRange(), stage);
					scenes[i] = scenes[i] with { Composition = SceneTransitions.WithSnapshotHandoff(scenes[i].Composition, hand, carrier, scenes[i].Clock) };
				}

				// The share follows played time. Scenes of 30 s and 90 s get 0.25 and 0.75, which
				// become 0.2375 and 0.7125 of the whole after the 0.95 prefix.
				var renderFraction = (float)(scenes[i].PlayedDuration.TotalSeconds / playedTotal);
				var scheduleStatus = status.ToRange(renderPrefix * renderFraction);
				status.Message = $"Preparing scene {i + 1} of {scenes.Count}";

				// Scheduling takes the first 10% of the scene's range, and rendering takes the
				// other 90%.
				var currentTasksStatus = scheduleStatus.ToRange(0.10f);

				var timelines = await _scheduler.Schedule([scenes[i]], renderProfile, _rasterizer,
					temp.Path, transcripts, currentTasksStatus, transcriptPaths);
				var timeline = timelines.Single();

				currentTasksStatus.PercentComplete = 1f;
				scheduleStatus.PercentComplete = 0.1f;
				status.Message = $"Rendering scene {i + 1} of {scenes.Count}";

				var sceneDuration = TimeSpan.Zero;
				if (profile.HasVideo)
				{
					// nextFrame carries over from scene to scene, so each piece starts where the
					// previous one ended on the programme's grid.
					var (framePhase, frameCount) = FrameGrid.Place(elapsed, timeline.Duration, profile.FrameRate, nextFrame);
					timeline = timeline with { FramePhase = framePhase, FrameCount = frameCount };
					nextFrame += frameCount;
					// For profiles without video this stays zero.
					sceneDuration = FrameGrid.DurationOf(frameCount, profile.FrameRate);
				}

				// This scene's own piece, under the scene-NNN prefix in the temporary folder.
				var rendered = Path.Combine(temp.Path, $"scene-{i:000}{profile.FileExtension}");

				await _renderer.Render(timeline, profile, rendered, scheduleStatus.ToRange(0.9f), pipeSources);
				scheduleStatus.PercentComplete = 1f;

				plans.Add(rendered);
				renders.Add(new RenderedScene(rendered, timeline.Duration, sceneDuration));
				var at = scenesAt[i];
				sceneTimings.Add(new SceneExportTiming(at + 1, playlist.Entries[at].Label,
					playlist.Entries[at].Tag, new TimeRange(elapsed, elapsed + timeline.Duration)));
				// The timings advance by the timeline duration, not by the frame-snapped duration.
				elapsed += timeline.Duration;
			}

			status.Message = "Finalizing video";
			// The last 5% of progress goes here, after the 0.95 spent on scenes.
			await _renderer.Concatenate(renders, profile, outputPath, status.ToRange(0.05f), elapsed);
			status.PercentComplete = 1f;
			return new VideoExportResult(outputPath, refused, refusedSlides)
			{
				Profile = profile,
				Scenes = sceneTimings
			};
		}
		finally
		{
			// The temporary pieces are removed on success, failure and cancellation alike.
			temp.Dispose();
		}
	}

	/// <summary>Verifies every media source every scene's composition references before the first
	/// scene starts encoding; refuses, grouped by file, naming every scene a missing source
	/// would play behind.</summary>
	void Preflight(Playlist playlist, List<PlaylistScene> scenes, List<int> scenesAt,
		string exportName, IExecutionStatus status)
	{
		// Keyed by path: one issue per FILE however many scenes reference it.
		var missing = new Dictionary<string, (string Reason, List<string> Scenes)>(StringComparer.OrdinalIgnoreCase);
		// Keyed by path too: each clip is probed once, whatever number of scenes use it.
		var formatProblems = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i < scenes.Count; i++)
		{
			// Cancellation is checked once per scene.
			status.ThrowIfCancellationRequested();
			var composition = scenes[i].Composition;
			var entry = playlist.Entries[scenesAt[i]];
			var location = $"{scenesAt[i] + 1} of {playlist.Entries.Length}"
				+ (string.IsNullOrEmpty(entry.Label) ? "" : $" ({entry.Label})");
			foreach (var visual in composition.Root.FindVisuals(v => v.IsMedia()))
			{
				// Visuals without a media path have no file to check.
				if (!visual.Key.TryGetMediaDescriptor(out var descriptor)
					|| descriptor is null
					|| string.IsNullOrEmpty(descriptor.Path))
					continue;

				var path = descriptor.Path;
				string? reason = null;
				// A file that is absent is reported as not found and is never probed.
				if (!_fileManager.IsFile(path))
					reason = "the file was not found";
				else if (descriptor is MediaDescriptor.Clip or MediaDescriptor.Audiovisual
					&& !formatProblems.TryGetValue(path, out reason))
				{
					// A cached entry, whether null or a reason, stops a second probe.
					try { _probe.GetMediaInfo(path, status.CancellationToken); }
					catch (OperationCanceledException) { throw; }
					catch (Exception failure) { reason = "the file could not be read (" + failure.Message + ")"; }
					formatProblems[path] = reason;
				}

				if (reason is null)
					continue;
				if (!missing.TryGetValue(path, out var entry2))
				{
					entry2 = (reason, new List<string>());
					missing.Add(path, entry2);
				}
				// One scene may reference the same file more than once, but it is named only once.
				if (!entry2.Scenes.Contains(location))
					entry2.Scenes.Add(location);
			}
		}

		// All problems are collected first, so a single exception reports every file.
		if (missing.Count > 0)
			throw new ExportSourceMissingException(exportName, missing
				.Select(p => new MissingSource(p.Key, p.Value.Reason, p.Value.Scenes))
				.ToList());
	}

	/// <summary>With <see cref="FrameRatePolicy.SourceMaterial"/>, a programme whose
	/// <see cref="SceneClock.Media"/> scenes all play video at the same snapped native rate
	/// inherits that rate. Scenes without such a media clock are not considered; audio-only
	/// companions do not veto.</summary>
	EncodingProfile ApplyFrameRatePolicy(EncodingProfile profile,
		List<PlaylistScene> scenes, FrameRatePolicy policy)
	{
		// Without SourceMaterial or without video, the profile's rate is kept.
		if (policy != FrameRatePolicy.SourceMaterial || !profile.HasVideo)
			return profile;

		FractionI? shared = null;
		foreach (var scene in scenes)
		{
			MediaDescriptor? media;
			if (scene.Clock is not SceneClock.Media
				|| scene.Composition.MediaClockDriver is not { } driver
				|| !driver.TryGetMediaDescriptor(out media)
				|| media is not (MediaDescriptor.Clip or MediaDescriptor.Audiovisual))
				continue;

			// Companions ride the same picture clock.
			var paths = new List<string> { media.Path };
			// A default ImmutableArray cannot be enumerated, so it is treated as having no
			// companions.
			if (!scene.CompanionMedia.IsDefaultOrEmpty)
				foreach (var companion in scene.CompanionMedia)
					if (companion.Key.TryGetMediaDescriptor(out var companionMedia)
						&& companionMedia is MediaDescriptor.Clip or MediaDescriptor.Audiovisual)
						paths.Add(companionMedia.Path);

			for (int p = 0; p < paths.Count; p++)
			{
				IAudiovisualInfo info;
				// Any probe failure leaves the profile's rate unchanged.
				try { info = _probe.GetMediaInfo(paths[p], default); }
				catch { return profile; }

				// Audio-only companions have no snapped rate — they are not the
				// picture grid the programme adopts.
				if (p > 0 && !info.HasMotionVideo())
					continue;
				FractionI snapped = default;
				// A driver clip without motion video, or with an unsnappable rate, keeps the
				// profile's rate.
				if (!info.HasMotionVideo()
					|| info.VideoStream is not { } stream
					|| !EncodingProfile.TrySnapFrameRate(stream.AverageFramePerSecond.Quotient, ref snapped))
					return profile;

				// Two scenes at different snapped rates keep the profile's rate.
				if (shared is { } s && s != snapped)
					return profile;
				shared = snapped;
			}
		}

		// With no qualifying scene, shared stays null and the profile is returned as is.
		return shared is { } rate && rate != profile.FrameRate ? profile with { FrameRate = rate } : profile;
	}
}
