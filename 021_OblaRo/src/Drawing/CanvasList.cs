/*
 * Keeps a list of canvases in which only the last one is active, and sends requests to show
 * scripts, media, split screens, transcript text or blank content onto it. A show method either
 * updates the active script canvas or pane in place, or loads the new canvas's sources and
 * transitions the list from the active canvas to it; either way MediaShown carries the record sets
 * just shown. Rebuilding the children sets ActiveCanvas, whose setter goes through
 * RefreshActiveMedia to ActivePane and ActiveRecordSet, moving event subscriptions to the current
 * canvas, pane and media. Show requests made through ShowContentOp tokens return CanvasChange.None
 * when cancelled. Blank and Unblank toggle the visibility of a target and its matching annotation
 * overlays.
 */
using System.ComponentModel;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using OblaRo.ViewModels.Designations;
using OblaRo.Threading;

namespace OblaRo.Drawing
{
	/// <summary>
	/// Represents a container for <see cref="Canvas"/>s that is useful for operations such as
	///	multi-layered scripts and transitions.
	/// </summary>
	public class CanvasList : DrawingChildListBase<Canvas>, ICanvasList, IHasCanvasContext
	{
		/// <summary>
		/// The contexts are assigned before the renderer is created, since CreateRenderer receives
		/// this list. Adding a default canvas makes ActiveCanvas non-null from construction on, and
		/// the guard checks that the add passed through OnCollectionChangedOverride, which gives
		/// each added canvas a reference.
		/// </summary>
		public CanvasList(ICanvasContext canvasContext, IOblaRoContext oblaRoContext)
		{
			OblaRoContext = oblaRoContext;
			CanvasContext = canvasContext;
			Renderer = CanvasContext.CreateRenderer(this);
			var defaultCanvas = new Canvas(CanvasContext);
			Add(defaultCanvas);
			Guard.IsTrue(defaultCanvas.HasReference());
		}

		/// <summary>
		/// The first three events come from the property setters below; Blanked and Unblanked are
		/// raised only when a Blank or Unblank call actually changes visibility.
		/// </summary>
		public event EventHandler<ItemEventArgs<Canvas>> ActiveCanvasChanged;
		public event EventHandler<ItemEventArgs<MediaPane>> ActivePaneChanged;
		public event EventHandler<ValueChangeEventArgs<MediaRecordSet>> ActiveRecordChanged;
		public event EventHandler<ItemsEventArgs<MediaRecordSet>> MediaShown;
		public event EventHandler Blanked;
		public event EventHandler Unblanked;

		/// <summary>
		/// Pauses the timeline AND the media of all shown canvases.
		/// </summary>
		public async Task PauseAll()
		{
			// With no active canvas only the list's own timeline is paused; otherwise the
			// audiovisual media under the active canvas are paused in parallel, and the task
			// completes when every pause has.
			var canvas = ActiveCanvas;
			if (canvas is null)
				await Timeline.Pause();
			else
				await Task.WhenAll(canvas.Children.DescendantMedia.OfType<IAudiovisualMedia>().ToReadOnly().Select(a => a.Pause()));
		}

		/// <summary>
		/// Starts the timeline AND the media of all shown canvases.
		/// </summary>
		public async Task PlayAll()
		{
			// Without an active canvas the list timeline is played. A script canvas with a scene
			// timeline resumes only that timeline; any other canvas starts every audiovisual media
			// beneath it in parallel.
			var canvas = ActiveCanvas;			
			if (canvas is null)
				await Timeline.Play();
			else
			{
				//If the media was hidden after starting (such as a splitscreen transition),
				//then the outer media timeline may still be running, so we will only
				//resume the scene timeline because this is a resume (not start).
				if (canvas is ScriptCanvas sc && sc.SceneTimeline is { } a)
					await a.Play();
				else
					await Task.WhenAll(canvas.Children.DescendantMedia.OfType<IAudiovisualMedia>().ToReadOnly().Select(a => a.Play()));
			}
		}

		/// <summary>
		/// Starts the timeline AND the media of all shown canvases.
		/// </summary>
		///<remarks>
		/// This method will start audiovisuals from the provided offsets but currently does not
		/// start (or resume) media timelines. This method is primarily used by <see cref="TimelineMediaController" />.
		/// </remarks>
		public async Task PlayAll(TimeSpan begin, TimeSpan end, TimeSpan? seekToOnPause = null, TimeSpan? seekToOnEnded = null, TimeRange? setCueRangeOnPause = null)
		{
			// Same branching as PauseAll; the range and optional seek and cue arguments are
			// forwarded unchanged to the list timeline or to each audiovisual media.
			var canvas = ActiveCanvas;
			if (canvas is null)
				await Timeline.Play(begin, end, seekToOnPause, seekToOnEnded, setCueRangeOnPause);
			else
				await Task.WhenAll(canvas.Children.DescendantMedia.OfType<IAudiovisualMedia>().ToReadOnly().Select(a => a.Play(begin, end, seekToOnPause, seekToOnEnded, setCueRangeOnPause)));
		}

		public async Task<CanvasChange> Blank()
		{
			// Blanks the active canvas, or returns CanvasChange.None when there is none.
			var canvas = ActiveCanvas;
			return canvas is not null ? await Blank(canvas) : CanvasChange.None;
		}

		public async Task<CanvasChange> Blank(CanvasDrawing target)
		{
			var change = CanvasChange.None;
			// Only a visible target is hidden and produces a change. Clearing PendingMediaRecord
			// first means a blanked screen no longer reports a record as about to appear. The flag
			// passed to CreateVisibilityChange matches the visibility each item had before this
			// call.
			if (target?.IsVisible is true)
			{
				PendingMediaRecord = null;
				target.IsVisible = false;

				// Annotation overlays live on the nearest MediaContainer ancestor rather than
				// under the target, so they are matched by owner id against the ids of the
				// target's AnnotatedAnnotation descendants; the ids are collected into a list once
				// instead of walking the tree per overlay.
				var mediaContainer = target.FindAncestors<MediaContainer>().FirstOrDefault();
				if (mediaContainer is not null)
				{
					var blankedOwnerIds = target.FindDescendants<AnnotatedAnnotation>().Select(a => a.Id).ToList();
					var blankedAnnotations = mediaContainer.Overlays.OfType<AnnotationDrawing>().Where(o => blankedOwnerIds.Contains(o.Owner.Id)).ToList();
					foreach (var annotation in blankedAnnotations)
					{
						annotation.IsVisible = false;
						change = CanvasChange.Create(change, CanvasChange.CreateVisibilityChange(annotation, true));
					}
				}

				// Only a Canvas has a timeline of its own to pause; other CanvasDrawing targets
				// are just hidden.
				if (target is Canvas canvas)
					await canvas.Timeline.Pause();
				
				Notifier.RaiseEvent(Blanked).HandleFaulted(LogAspect.All);
				change = CanvasChange.Create(change, CanvasChange.CreateVisibilityChange(target, true));
			}

			// Media is paused even when the target was already hidden, so a repeated Blank still
			// pauses the target's own media and each media drawing beneath it, one after another.
			if (target is not null)
			{
				if (target.Media is IAudiovisualMedia a)
					await a.Pause();
				
				foreach (var media in target.Children.DescendantMediaDrawings)
				{
					if (media.Media is IAudiovisualMedia b)
						await b.Pause();
				}
			}

			return change;
		}

		/// <summary>
		/// Unblanking only restores visibility; it does not resume playback paused by Blank. With
		/// no active canvas nothing changes.
		/// </summary>
		public CanvasChange Unblank()
		{
			var canvas = ActiveCanvas;
			if (canvas is null)
				return CanvasChange.None;

			return Unblank(canvas);
		}

		public CanvasChange Unblank(CanvasDrawing target)
		{
			var change = CanvasChange.None;
			// A null or already visible target gives CanvasChange.None and raises no event.
			if (target?.IsVisible is false)
			{
				target.IsVisible = true;
				// Uses the same owner-id match as Blank, so the overlays hidden with the target
				// reappear with it.
				var mediaContainer = target.FindAncestors<MediaContainer>().FirstOrDefault();
				if (mediaContainer is not null)
				{
					var unblankedOwnerIds = target.FindDescendants<AnnotatedAnnotation>().Select(a => a.Id).ToList();
					var unblankedAnnotations = mediaContainer.Overlays.OfType<AnnotationDrawing>().Where(o => unblankedOwnerIds.Contains(o.Owner.Id)).ToList();
					foreach (var annotation in unblankedAnnotations)
					{
						annotation.IsVisible = true;
						change = CanvasChange.Create(change, CanvasChange.CreateVisibilityChange(annotation, false));
					}
				}

				Notifier.RaiseEvent(Unblanked, false);
				change = CanvasChange.Create(change, CanvasChange.CreateVisibilityChange(target, false));
			}

			return change;
		}

		public bool IsBlanked()
		{
			// With no active canvas nothing counts as blanked.
			var canvas = ActiveCanvas;
			if (canvas is null)
				return false;

			return IsBlanked(canvas);
		}

		/// <summary>
		/// A null target is not blanked, since null?.IsVisible is null rather than false.
		/// </summary>
		public bool IsBlanked(CanvasDrawing target) => target?.IsVisible is false;

		public async Task<CanvasChange> ShowBlankCanvas(bool useTransition)
		{
			if (!useTransition)
			{
				// Without a transition the blank canvas replaces the items directly, skipping
				// ShowContentOp, LoadSources and MediaShown. The previous state is captured before
				// SetItems; when nothing is active, a fresh canvas is used as the old one.
				var oldCanvas = ActiveCanvas ?? new Canvas(CanvasContext);
				var oldState = DrawingState.Create(oldCanvas);
				var newCanvas = new Canvas(CanvasContext);

				try
				{
					SetItems(newCanvas);
				}
				catch (AssertionFailureException)
				{
					//Thrown if the parent is in an uninitialized state, which can happen during 
					//early startup
				}

				return CanvasChange.Create(
					newCanvas,
					oldCanvas,
					oldState,
					this,
					null);
			}

			// The cast selects the Transition overload over this bool one; the null transition
			// then becomes DefaultTransition in ShowContentInternal.
			return await ShowBlankCanvas((Transition)null);
		}

		public async Task<CanvasChange> ShowBlankCanvas(Transition transition = null)
		{
			var blankCanvas = new Canvas(CanvasContext);
			return await ShowCanvas(blankCanvas, transition);
		}

		public async Task<CanvasChange> ShowTranscriptText(
			IReadOnlyList<ISceneRecord> scenes,
			ScrollingTextSettings settings,
			Transition transition = null)
		{
			// One scrolling range is built per scene whose attachment is a Designation, and other
			// scenes are skipped; an empty list or one without designations gives None. The record
			// set uses the first designation found but the first scene of the list: scenes [A
			// without designation, B with designation D] yield one range for B and a record set
			// from D and A.
			if (scenes.Count == 0)
				return CanvasChange.None;

			var textRanges = new List<ScrollingTextRange>();
			Designation firstDesignation = null;

			foreach (var scene in scenes)
			{
				if (scene.Attachment is Designation designation)
				{
					firstDesignation ??= designation;
					var designationLines = designation.GetDesignationLines(false);
					textRanges.Add(new ScrollingTextRange(designationLines, scene));
				}
			}

			if (firstDesignation is null)
				return CanvasChange.None;

			var firstScene = scenes[0];
			var recordSet = new MediaRecordSet(firstDesignation, firstScene, firstDesignation.MediaSourceRecord as IL2Media, firstScene);

			var canvas = new Canvas(CanvasContext);
			var scrollingText = CreateScrollingText(textRanges.AsReadOnlyArray(), settings, recordSet);
			canvas.ActivePane.Children.SetItems(scrollingText);

			return await ShowCanvas(canvas, transition);
		}

		/// <summary>
		/// Shows a scrollable layer of alternating time codes and transcript lines, regardless of whether
		/// the line has an associated <see cref="Scene" /> record. If the transcript lines are part of
		/// a designation, use <see cref="ShowTranscriptText(IReadOnlyList&lt;Scene>, ScrollingTextSettings, Transition)" /> instead.
		/// </summary>
		public async Task<CanvasChange> ShowTranscriptText(
			IReadOnlyList<ITranscriptLineViewModel> lines,
			ScrollingTextSettings settings,
			Transition transition = null)
		{
			// All lines go into a single range with no scene, and no record set is passed, so
			// CreateScrollingText builds a plain ScrollingTextDrawing rather than a
			// DesignationTextDrawing.
			if (lines.Count == 0)
				return CanvasChange.None;

			var textRanges = new ScrollingTextRange(lines.ToItems(), null);

			var canvas = new Canvas(CanvasContext);
			var scrollingText = CreateScrollingText(textRanges.AsReadOnlyArrayOf(), settings);
			canvas.ActivePane.Children.SetItems(scrollingText);
			return await ShowCanvas(canvas, transition);
		}

		public async Task<CanvasChange> ShowScript(IScriptRecord script, int startIndex = 0, bool hideAllLinks = false, Transition transition = null)
		{
			try
			{
				// A null script or one without children shows a blank canvas. Otherwise the script
				// is PendingMediaRecord while it loads, and the finally clears it only if no later
				// request has set another record.
				if (script?.ChildCount is null or 0)
					return await ShowBlankCanvas(transition);

				using var showToken = CanvasContext.ShowContentOp.CreateToken();
				PendingMediaRecord = script;

				return await showToken.Run(async s =>
				{
					// When the case context cannot be held, nothing is shown.
					if (!CanvasContext.Case.TryHold(out var caseContext))
						return CanvasChange.None;

					using (caseContext)
					using (var repository = await caseContext.Repository.OpenRead())
					{
						var children = await script.GetChildren(repository, false);
						var scene = (ISceneRecord)children[startIndex];
						// A designation whose parent has no media file is shown as transcript text
						// for the scene's auto-advance group in place of a script canvas; the
						// transition argument is not passed to that call.
						if (scene.Attachment is Designation designation &&
						    designation.Parent?.TryFindExistingMediaPath(out var _) == false)
						{
							//Designations without an existing media file are shown as scrolling transcript text
							var autoAdvanceRange = await scene.GetAutoAdvanceGroup(repository);
							var scrollingTextSettings = OblaRoContext.AppSettings.Presentation.TranscriptTextSettings;
							return await ShowTranscriptText(autoAdvanceRange, scrollingTextSettings);
						}
					}

					var presentationContext = CanvasContext as IPresentationContext;
					// Auto-start is enabled only when this list is the presentation context's
					// content, and audiovisual and designation auto-start also need their app
					// settings.
					var isPresentationContent = presentationContext?.PresentationContent == this;
					var activeCanvas = ActiveCanvas as ScriptCanvas;
					// When the active script canvas already shows an equivalent script, it is
					// reconfigured and moved to startIndex in place, with no new canvas and no
					// transition.
					if (activeCanvas?.Script.IsEquivalent(script) is true)
					{
						activeCanvas.AutoStartWaitTimers = isPresentationContent;
						activeCanvas.AutoStartAudiovisuals = isPresentationContent && OblaRoContext.AppSettings.Audiovisuals.BeginPlaybackWhenPresenting;
						activeCanvas.AutoStartDesignations = isPresentationContent && OblaRoContext.AppSettings.Designations.BeginPlaybackWhenPresenting;
						activeCanvas.HideAllLinks = hideAllLinks;
						return await activeCanvas.ShowScene(startIndex);
					}

					var scriptCanvas = new ScriptCanvas(script, CanvasContext, OblaRoContext.AppSettings.Designations)
						{
							AutoStartWaitTimers = isPresentationContent,
							AutoStartAudiovisuals = isPresentationContent && OblaRoContext.AppSettings.Audiovisuals.BeginPlaybackWhenPresenting,
							AutoStartDesignations = isPresentationContent && OblaRoContext.AppSettings.Designations.BeginPlaybackWhenPresenting,
							HideAllLinks = hideAllLinks,
						};

					// Holds a reference on the new canvas for the rest of this lambda, covering
					// the scene load and the transition into the list.
					using var _ = scriptCanvas.HoldReference();
					await scriptCanvas.ShowScene(startIndex);

					return await ShowContentInternal(ActiveCanvas, scriptCanvas, this, transition, s.CancellationToken);
				});					
			}
			catch (OperationCanceledException)
			{
				// Cancellation is reported as CanvasChange.None rather than an exception.
				return CanvasChange.None;
			}
			finally
			{
				if (ReferenceEquals(PendingMediaRecord, script))
					PendingMediaRecord = null;
			}
		}

		public async Task<CanvasChange> ShowMediaSplitScreen(IReadOnlyArray<IMediaRecord> records, SplitScreenMode splitScreenMode, Transition transition = null)
		{
			// An empty list shows a blank canvas, and a single record in non-split mode is handed
			// to ShowMedia.
			if (records.Count == 0)
			{
				return await ShowBlankCanvas(transition);
			}

			//If one record is selected, there is no reason to engage split screen mode, just show that one piece of media on its own
			if (records.Count == 1 && splitScreenMode == SplitScreenMode.NotSplit)
				return await ShowMedia(records[0], false, transition);

			if (!CanvasContext.Case.TryHold(out var heldCaseContext))
				return CanvasChange.None;

			using var caseContext = heldCaseContext;

			Guard.DoesNotContainNull(records);
			// Records carrying shared treatments or clips may only be shown unsplit; the guard
			// rejects any split mode for them.
			var hasSharedAnnotations = records.Any(r => (Record.GetAttachmentOrSelf(r, true) as IAnnotationRecord)?.Attributes is { SharedTreatments.Length: not 0 } or { SharedClips.Length: not 0 });
			var isInvalidSplit = hasSharedAnnotations && splitScreenMode is not SplitScreenMode.NotSplit;
			Guard.IsFalse(isInvalidSplit);

			//If there's an active presentation timeline, allow media overriding when showing new media,
			//but only if its layout has been switched to media linking
			var activeCanvas = ActiveCanvas as ScriptCanvas;
			var activeScene = activeCanvas?.CurrentScene;
			var presentationContext = CanvasContext as IPresentationContext;
			var isPresentationContent = presentationContext?.PresentationContent == this;
			var isShowingImage = ActiveCanvas?.ActivePane?.ActiveMedia is ImageDrawing;
			// Linking keeps the active script canvas and its scene and places the new panes into
			// it; it applies only to documents, pages and treatments, and only while presenting or
			// while an image is shown.
			var isLinking = activeScene is not null && (isPresentationContent || isShowingImage) &&
			                records.All(r => r is Document or Page or Treatment);//Only linking 'media'
			
			try
			{
				using var showToken = CanvasContext.ShowContentOp.CreateToken();
				PendingMediaRecord = null;
				
				return await showToken.Run(async t =>
				{
					// Drawings are fetched inside the token so cancellation can stop loading; the
					// finally clears the list whichever branch returns.
					var mediaDrawings = await CanvasContext.MediaProvider.GetMediaDrawingsOrThrowIfCancelled(records, false, CanvasContext, t.CancellationToken);
					try
					{
						var splitScreenGap = CanvasContext.Settings.SplitScreenGap;
						var panes = MediaPane.Create(mediaDrawings.ReadOnly, splitScreenMode, splitScreenGap);

						if (isLinking)
						{
							// The linking path bypasses ShowContentInternal, so the sources it
							// would load are loaded here first, one drawing at a time.
							foreach (var drawing in mediaDrawings)
								await drawing.LoadSource(CanvasContext, t.CancellationToken);

							var change = await activeCanvas.ShowLinkedMedia(panes, true);
							// MediaShown is raised by hand for the same reason; one record may
							// expand to several record sets.
							var sets = new List<MediaRecordSet>(records.Count);
							using (var roRepo = await caseContext.Repository.OpenRead())
							{
								foreach (var record in records)
									sets.AddRange(await MediaRecordSet.Create(record, roRepo));
							}

							var args = ItemsEventArgs.Create(sets.AsReadOnlyArray());
							Notifier.RaiseEvent(MediaShown, args).HandleFaulted(LogAspect.All);
							return change;
						}
						else
						{
							var canvas = Canvas.Create(panes, CanvasContext);
							return await ShowContentInternal(ActiveCanvas, canvas, this, transition, t.CancellationToken);
						}
					}
					finally
					{
						mediaDrawings?.Clear();
					}
				});
			}
			catch (OperationCanceledException)
			{
				return CanvasChange.None;
			}
		}

		/// <summary>
		/// Shows the media with the given barcode. If the media is unknown or otherwise not found, the
		/// current content is blanked.
		/// </summary>
		public async Task<CanvasChange> ShowMedia(IMediaRecord record, bool reuseActivePaneIfPossible = false, Transition transition = null)
		{
			// Scripts and scenes are redirected to ShowScript. For other media, when no scene is
			// active and the active pane already shows an equivalent record, the call returns
			// None, unless the record is an annotation or the pane holds exactly one treated
			// drawing.
			Guard.IsNotNull(record);

			if (!CanvasContext.Case.TryHold(out var heldCaseContext))
				return CanvasChange.None;

			using var caseContext = heldCaseContext;

			// Handle scripts
			var toScript = record as IScriptRecord ?? (record as ISceneRecord)?.Parent;
			// A scene opens its parent script at its own index, read through the repository; a
			// script opens at index zero.
			if (toScript is not null)
			{
				int childIndex = 0;
				if (record is ISceneRecord scene)
					childIndex = await caseContext.Repository.Read(r => scene.GetChildIndex(r));

				return await ShowScript(toScript, childIndex, transition: transition);
			}

			// Standard media
			var activeCanvas = ActiveCanvas;
			var activePane = activeCanvas?.ActivePane;
			var scriptCanvas = activeCanvas as ScriptCanvas;
			var activeScene = scriptCanvas?.CurrentScene;

			if (activeScene is null && activePane is not null)
			{
				var mediaDrawings = activePane?.Children.DescendantMediaDrawings ?? ReadOnlyArray<MediaDrawing>.Empty;
				var mediaDrawingRecord = mediaDrawings.FirstOrDefault()?.RecordSet ?? default(MediaRecordSet?);

				bool isOnlyUnderline = record is IAnnotationRecord;
				bool isOnlyTreatment = mediaDrawings is [{ IsTreated: true }];
				bool isSameMedia = mediaDrawingRecord is { } recordSet && recordSet.IsEquivalent(record);
				
				//Bypass showing the current record (usually as a workaround for something isn't plugged in to the scene change system)
				if (isSameMedia && !isOnlyUnderline && !isOnlyTreatment)
					return CanvasChange.None;
			}

			try
			{
				using var showToken = CanvasContext.ShowContentOp.CreateToken();
				PendingMediaRecord = record;

				return await showToken.Run(async t =>
				{
					ReferenceHoldingList<MediaDrawing> mediaDrawings = null;
					// Active state is read again inside the token, since it may have changed
					// before the token started running.
					activeCanvas = ActiveCanvas;
					activePane = activeCanvas?.ActivePane;
					scriptCanvas = activeCanvas as ScriptCanvas;
					activeScene = scriptCanvas?.CurrentScene;

					try
					{
						t.ThrowIfCancellationRequested();

						try
						{
							mediaDrawings = await CanvasContext.MediaProvider.GetMediaDrawingsOrThrowIfCancelled(record.AsReadOnlyArrayOf(), false, CanvasContext, t.CancellationToken);

							//Ensure the media file exists to avoid unpredictable behavior from opening
							//media by URL, since if the http server can't find a file from the provided
							//path, it may return HTML
							if (Record.GetAttachmentOrSelf(record, false) is IRecordWithFile recordWithFile and not Designation)
							{
								var path = recordWithFile.GetAbsoluteFilePath();
								if (!CanvasContext.FileManager.IsFile(path))
									throw new FileNotFoundException("The media file could not be found.", path);
							}
						}
						catch (OperationCanceledException)
						{
							if (!t.CancellationToken.IsCancellationRequested)
								Log.Warning($"The media for '{record.Barcode}' was cancelled while loading, though nothing had replaced the request to show it. The content on screen was left as it was.");

							return CanvasChange.None;
						}
						catch (Exception ex)
						{
							// Other load failures, a missing file included, are logged and fall
							// through with no drawings, so the content ends up blanked.
							Log.Warning(ex.Message, LogAspect.Default, ex.ToString());
						}

						//Create a blank canvas (using the active canvas if possible) in case we can't find the record,
						//in which case we should blank the existing content
						mediaDrawings ??= new ReferenceHoldingList<MediaDrawing>();

						var isPresentationContent = (CanvasContext as IPresentationContext)?.PresentationContent == this;
						bool isScene = activeScene is DesignationAnimation;
						bool isWrongScene = activeScene is not null && !isScene;

						bool isCurrentlyShowingMediaContainer = activeCanvas is
						{
							MediaContainer.SplitScreenMode: SplitScreenMode.NotSplit
						};
						// The active canvas is dropped as a reuse target when it is hidden, when
						// it is a non-split media container on a scene other than a
						// DesignationAnimation, or when a DesignationAnimation is active outside
						// presentation content. Example: a visible non-split canvas on a
						// DesignationAnimation while presenting is kept.
						if (activeCanvas?.IsVisible is not true || isCurrentlyShowingMediaContainer && isWrongScene || !isPresentationContent && isScene)
						{
							activeCanvas = null;
							activePane = null;
							activeScene = null;
							scriptCanvas = null;
						}

						// The new drawings always form non-split panes with zero gap; the guard
						// below expects exactly one pane when reusing.
						var newPanes = MediaPane.Create(mediaDrawings.ReadOnly, SplitScreenMode.NotSplit, 0);
						if (scriptCanvas is not null)
						{
							// A script canvas that can take the media as linked media keeps its
							// scene; otherwise it is dropped and the media replaces it.
							if (scriptCanvas.CanShowLinkedMedia(newPanes, reuseActivePaneIfPossible))
							{
								var scriptChange = await scriptCanvas.ShowLinkedMedia(newPanes, true);
								var records = await caseContext.Repository.Read(r => MediaRecordSet.Create(record, r));
								var args = ItemsEventArgs.Create(records.AsReadOnlyArray());
								Notifier.RaiseEvent(MediaShown, args).HandleFaulted(LogAspect.All);
								return scriptChange;
							}						
							
							activeCanvas = null;
							activePane = null;
							activeScene = null;
							scriptCanvas = null;
						}

						// Reuse also needs the current container to accept the new panes; without
						// reuse the in-place path is skipped and a new canvas is transitioned in.
						if (reuseActivePaneIfPossible && !MediaContainer.Panes.CanKeepExistingPanes(newPanes))
							reuseActivePaneIfPossible = false;

						if (!reuseActivePaneIfPossible)
						{
							activeCanvas = null;
							activePane = null;
						}

						// If there is a pan zoomed image and the scene calls ShowMedia(ImageDrawing),
						// then check for other IL data to use
						if (activeCanvas?.MediaContainer?.SplitScreenMode is SplitScreenMode.SplitHorizontal && mediaDrawings.Count == 1)
						{
							// With a horizontal split and one new drawing fitted to full bounds,
							// the layout of the other active pane is copied onto the new drawing.
							var newDrawing = mediaDrawings[0];
							bool isFit = newDrawing.Layout is FitLayout { FitRange.IsFullBounds: true };

							var unusedPane = activeCanvas?.MediaContainer?.ActivePanes.Except(activePane.Yield()).FirstOrDefault();
							if (unusedPane is not null && isFit)
								unusedPane.CopyMediaLayoutTo(newDrawing);
						}

						// Reuse replaces media inside the existing container's panes, so
						// MediaShown is raised here rather than by ShowContentInternal.
						if (activePane is not null && activeCanvas is not null)
						{
							Guard.IsCountBetween(1, 1, newPanes);
							var change = await activeCanvas.MediaContainer.Panes.ShowMediaPanes(newPanes);
							var records = await caseContext.Repository.Read(r => MediaRecordSet.Create(record, r));
							var args = ItemsEventArgs.Create(records.AsReadOnlyArray());

							Notifier.RaiseEvent(MediaShown, args).HandleFaulted(LogAspect.All);
							return change;
						}
						else
						{
							var canvas = Canvas.Create(newPanes, CanvasContext);
							// ActiveCanvas is passed as the from-canvas even when the local
							// activeCanvas was cleared; those locals only choose the path.
							return await ShowContentInternal(ActiveCanvas, canvas, this, transition, t.CancellationToken);
						}
					}
					finally
					{
						mediaDrawings?.Clear();
					}
				});
			}
			catch (OperationCanceledException)
			{
				return CanvasChange.None;
			}
			finally
			{
				// Clears the pending record only if no later request has replaced it.
				if (ReferenceEquals(PendingMediaRecord, record))
					PendingMediaRecord = null;
			}
		}

		public async Task<CanvasChange> ShowCanvas(Canvas canvas, Transition transition = null)
		{
			try
			{
				using var showToken = CanvasContext.ShowContentOp.CreateToken();
				// The pending record is cleared because the shown canvas comes with no single
				// record.
				PendingMediaRecord = null;

				return await showToken.Run(t => ShowContentInternal(ActiveCanvas, canvas, this, transition, t.CancellationToken));
			}
			catch (OperationCanceledException)
			{
				return CanvasChange.None;
			}
		}

		protected async Task<CanvasChange> ShowContentInternal<TChild>(
			TChild from,
			TChild to,
			DrawingChildListBase<TChild> collection,
			Transition transition,
			CancellationToken token = default)
				where TChild : CanvasDrawing
		{
			// Final step of the show methods: sources load before the collection transitions, with
			// a cancellation check after the load so a cancelled request stops before touching the
			// list. A null transition becomes DefaultTransition, itself null. MediaShown fires
			// only when the new content holds at least one media record drawing.
			token.ThrowIfCancellationRequested();
			Guard.IsNotNull(to);
			transition ??= DefaultTransition;
			
			await to.LoadSources(CanvasContext, token);
			token.ThrowIfCancellationRequested();
			var change = await collection.Transition(from, to, transition, token);
			var descendants = to.Descendants.OfType<IMediaRecordDrawing>().Select(d => d.RecordSet).ToReadOnly();
			if (descendants.Count > 0)
			{
				var args = ItemsEventArgs.Create(descendants);
				Notifier.RaiseEvent(MediaShown, args).HandleFaulted(LogAspect.All);
			}

			return change;
		}

		protected sealed override void RebuildDescendants(IReadOnlyArray<Canvas> children)
		{
			// Only the last canvas is given to the base as a descendant, and it becomes
			// ActiveCanvas; OnBeginChangingOverride keeps a change from leaving the list empty,
			// which the guard relies on. RefreshActiveMedia runs again because the ActiveCanvas
			// setter returns early for an unchanged canvas whose pane or media may have changed.
			var newCanvas = ReadOnly.LastOrDefault();
			Guard.IsNotNull(newCanvas);

			base.RebuildDescendants(newCanvas.AsReadOnlyArrayOfWhereNotNull());
			ActiveCanvas = newCanvas;
			RefreshActiveMedia();
		}

		protected override ITimelineSource FindTimelineSource()
		{
			// Looks first at the active pane's source timeline, then the base lookup, then the
			// scene timeline of the last script canvas whose source has a clock; null when none
			// applies.
			var activePane = ActivePane;
			if (activePane is not null)
			{
				activePane.FindSourceTimeline(out var timelineSource);
				if (timelineSource != null)
					return timelineSource;
			}

			var baseSource = base.FindTimelineSource();
			if (baseSource is not null)
				return baseSource;

			var canvasTimeline = ReadOnly.OfType<ScriptCanvas>()
				.Select(c => c.CurrentScene?.SceneTimeline)
				.Where(s => s?.Source?.HasClock is true)
				.LastOrDefault();

			return canvasTimeline?.ToSource();
		}

		protected override void OnBeginChangingOverride(ICollectionBuilder<Canvas> items)
		{
			base.OnBeginChangingOverride(items);
			// An empty change gets a fresh default canvas, so clearing the list leaves one blank
			// canvas active.
			if (items.Count is 0)
			{
				var newDefaultCanvas = new Canvas(CanvasContext);
				items.Add(newDefaultCanvas);
			}
		}

		protected override void OnCollectionChangedOverride(ICollectionChanges<Canvas> changes)
		{
			// Each canvas added gains a reference and each removed one loses it, before the base
			// handling runs.
			foreach (var added in changes.Added)
				added.AddReference();

			foreach (var removed in changes.Removed)
				removed.RemoveReference();

			base.OnCollectionChangedOverride(changes);
		}

		protected void RefreshActiveMedia()
		{
			// A missing pane or media yields MediaRecordSet.Empty, which makes HasActiveRecordSet
			// false.
			var newPane = ActiveCanvas?.ActivePane;
			var newMedia = newPane?.ActiveMedia;
			var newSet = newMedia?.RecordSet ?? MediaRecordSet.Empty;

			//Changing this property first because consumers of events from the properties
			//raised below may need these properties to be valid
			ActivePane = newPane;
			ActiveRecordSet = newSet;

			// The RecordChanged handler is moved from the media it was last attached to, so it
			// follows a pane that swaps its own media and the re-entry from the ActivePane setter
			// above never attaches it twice to the same media.
			if (!ReferenceEquals(_subscribedMedia, newMedia))
			{
				if (_subscribedMedia is not null)
					_subscribedMedia.RecordChanged -= HandleMediaRecordChanged;

				_subscribedMedia = newMedia;
				if (newMedia is not null)
					newMedia.RecordChanged += HandleMediaRecordChanged;
			}

			RefreshMediaStatus();
		}

		/// <summary>
		/// The handlers differ only in signature, and the overload used is picked by each event's
		/// delegate type; all of them recompute the active pane, media and record set.
		/// </summary>
		void HandleMediaRecordChanged(object sender, EventArgs e) => RefreshActiveMedia();
		void HandleChildrenActivePaneChanged(object sender, EventArgs e) => RefreshActiveMedia();
		void HandleMediaRecordChanged(object sender, CollectionChangeEventArgs<MediaDrawing> e) => RefreshActiveMedia();

		ScrollingTextDrawing CreateScrollingText(IReadOnlyArray<ScrollingTextRange> textRanges, ScrollingTextSettings settings, MediaRecordSet? recordSet = default)
		{
			ScrollingTextDrawing scrollingText;
			// A record set produces a DesignationTextDrawing and its absence a plain scrolling
			// text; both can be panned and dragged by the user.
			if (recordSet is { } set)
			{
				scrollingText = new OblaRo.Graphics.Drawings.DesignationTextDrawing(set, CanvasContext)
				{
					CanUserPan = true,
					CanUserDrag = true
				};
			}
			else
			{
				scrollingText = new ScrollingTextDrawing(CanvasContext)
				{
					CanUserPan = true,
					CanUserDrag = true
				};
			}

			scrollingText.Ranges.AddRange(textRanges);
			// Settings are copied before measuring so the text style measured is the supplied one.
			settings.CopyTo(scrollingText.Settings);

			// The line count is the canvas height over the natural line height times the spacing
			// factor, rounded down: a 1080 canvas with 36 pixel lines and spacing 1.5 gives
			// floor(1080 / 54) = 20 lines.
			var lineSpacing = CanvasContext.MediaProvider.GetTextMetrics("X", scrollingText.Settings.TextStyle.Format).NaturalLineHeight * settings.LineSpacing;
			var frameHeight = CanvasContext.Settings.CanvasHeight;
			scrollingText.Settings.LineCount = (int)Math.Floor(frameHeight / lineSpacing);
			return scrollingText;
		}

		/// <summary>
		/// No default transition is set, so a show without one passes null to the collection.
		/// </summary>
		public Transition DefaultTransition => null;

		IReadOnlyArray<CanvasDrawing> ICanvasList.Descendants => Descendants;

		public Canvas ActiveCanvas
		{
			get => _activeCanvas;
			private set
			{
				// Moves the ActivePaneChanged subscription from the old canvas to the new one,
				// then refreshes the pane and record set before raising ActiveCanvasChanged, so
				// its handlers see both already updated.
				if (!Notifier.SetProperty(ref _activeCanvas, value, out var oldCanvas, true))
					return;

				if (oldCanvas is not null)
					oldCanvas.ActivePaneChanged -= HandleChildrenActivePaneChanged;
				
				if (value is not null)
					value.ActivePaneChanged += HandleChildrenActivePaneChanged;
				
				RefreshActiveMedia();
				Notifier.RaiseEvent(ActiveCanvasChanged, ItemEventArgs.Create(value), true);
				OnPropertyChanged(nameof(ActiveCanvas));
			}
		}

		public MediaContainer MediaContainer => ActiveCanvas?.MediaContainer;

		public MediaPane ActivePane
		{
			get => _activePane;
			set
			{
				// Moves the ActiveMediaChanged subscription between panes and raises
				// ActivePaneChanged only for a non-null pane. RefreshActiveMedia re-derives
				// ActivePane from the active canvas; when that equals the value just set,
				// SetProperty reports no change and the re-entry stops.
				if (!Notifier.SetProperty(ref _activePane, value, out var oldPane, true))
					return;

				if (oldPane is not null)
					oldPane.ActiveMediaChanged -= HandleMediaRecordChanged;

				if (value is not null)
					value.ActiveMediaChanged += HandleMediaRecordChanged;

				RefreshActiveMedia();

				if (value is not null)
					Notifier.RaiseEvent(ActivePaneChanged, ItemEventArgs.Create(value), true);

				OnPropertyChanged(nameof(ActivePane));
			}
		}

		public MediaRecordSet ActiveRecordSet
		{
			get => _activeRecordSet;
			private set
			{
				// Raises ActiveRecordChanged with new and old sets and also notifies
				// HasActiveRecordSet, which derives from this value.
				if (!Notifier.SetProperty(ref _activeRecordSet, value, out var oldSet, true))
					return;

				var args = new ValueChangeEventArgs<MediaRecordSet>(value, oldSet);
				Notifier.RaiseEvent(ActiveRecordChanged, args, true);
				OnPropertyChanged(nameof(HasActiveRecordSet));
				OnPropertyChanged(nameof(ActiveRecordSet));
			}
		}

		/// <summary>
		/// Set while a show request loads and cleared by that request, or by another show or Blank
		/// that replaces it.
		/// </summary>
		public IMediaRecord PendingMediaRecord { get; private set; }
		private IOblaRoContext OblaRoContext { get; }
		public bool HasActiveRecordSet => !ActiveRecordSet.IsEmpty;
		public ICanvasContext CanvasContext { get; }
		public ICanvasRenderer Renderer { get; }

		private Canvas _activeCanvas;
		private MediaPane _activePane;
		private MediaRecordSet _activeRecordSet;
		/// <summary>
		/// The media currently holding the RecordChanged subscription, kept so that subscription
		/// can be removed when the active media changes.
		/// </summary>
		private MediaDrawing _subscribedMedia;
	}
}
