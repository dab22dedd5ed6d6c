/*
 * An observable list of canvases that is also a timeline source and controls what is shown. It can
 * show media, split screens, scripts, transcript text or a blank canvas, and each of these returns
 * a CanvasChange. It can also play and pause all media and blank or unblank targets. It raises
 * events for the active canvas, pane and record, transitions, item interactions, blanking and
 * changes to descendant media. It exposes the active pane, canvas and record set, the descendant
 * drawings, media and annotations, the media status, the pending record and the renderer.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Effects;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.Drawing
{
	public interface ICanvasList :
		ITimelineSource,
		IObservableList<Canvas>, IHasCanvasContext
	{
		event EventHandler<ValueChangeEventArgs<MediaStatus>>? MediaStatusChanged;
		event EventHandler<CollectionChangeEventArgs<MediaRecordSet>>? DescendantMediaRecordsChanged;
		event EventHandler<ItemsEventArgs<IMediaRecordWithFile>>? DescendantMediaRecordsDeleted;
		event EventHandler<CollectionChangeEventArgs<Media.IMedia>>? DescendantMediaChanged;
		event EventHandler<CollectionChangeEventArgs<CanvasDrawing>>? DescendantCollectionChanged;
		event EventHandler<TransitionEventArgs>? ItemsTransitionBegin;
		event EventHandler<TransitionEventArgs>? ItemsTransitionEnd;
		event EventHandler<ItemEventArgs<CanvasDrawing>>? ItemInteractionBegin;
		event EventHandler<ItemEventArgs<CanvasDrawing>>? ItemInteractionEnd;
		event EventHandler<ItemEventArgs<Canvas>>? ActiveCanvasChanged;
		event EventHandler<ItemEventArgs<MediaPane>>? ActivePaneChanged;
		event EventHandler<ValueChangeEventArgs<MediaRecordSet>>? ActiveRecordChanged;
		event EventHandler<ItemsEventArgs<MediaRecordSet>>? MediaShown;
		event EventHandler? Blanked;
		event EventHandler? Unblanked;
		Task PauseAll();
		Task PlayAll();
		/// <summary>
		/// This overload plays over the window from begin to end. Its optional arguments give a
		/// seek position for pause, a seek position for end and a cue range to set on pause, and
		/// each is null by default.
		/// </summary>
		Task PlayAll(TimeSpan begin, TimeSpan end, TimeSpan? seekToOnPause = null, TimeSpan? seekToOnEnded = null, TimeRange? setCueRangeOnPause = null);

		/// <summary>
		/// Blanking has two forms: the overloads with a target act on one drawing, and the
		/// parameterless ones act on the list as a whole.
		/// </summary>
		bool IsBlanked(CanvasDrawing target);
		Task<CanvasChange> Blank(CanvasDrawing target);
		CanvasChange Unblank(CanvasDrawing target);
		bool IsBlanked();
		Task<CanvasChange> Blank();
		CanvasChange Unblank();
		/// <summary>
		/// One overload takes a flag for whether to use a transition; the other takes a Transition
		/// that is null by default.
		/// </summary>
		Task<CanvasChange> ShowBlankCanvas(bool useTransition);
		Task<CanvasChange> ShowBlankCanvas(Transition? transition = null);
		/// <summary>
		/// reuseActivePaneIfPossible is false by default, and transition is null by default.
		/// </summary>
		Task<CanvasChange> ShowMedia(IMediaRecord record, bool reuseActivePaneIfPossible = false, Transition? transition = null);
		Task<CanvasChange> ShowMediaSplitScreen(IReadOnlyArray<IMediaRecord> records, SplitScreenMode splitScreenMode, Transition? transition = null);
		Task<CanvasChange> ShowScript(IScriptRecord script, int startIndex = 0, bool hideAllLinks = false, Transition? transition = null);
		Task<CanvasChange> ShowCanvas(Canvas canvas, Transition? transition = null);
		/// <summary>
		/// There are two overloads for scrolling transcript text: one builds it from scene records
		/// and the other from transcript line view models, and both take the same scrolling text
		/// settings.
		/// </summary>
		Task<CanvasChange> ShowTranscriptText(IReadOnlyList<ISceneRecord> scenes, Settings.ScrollingTextSettings settings, Transition? transition = null);
		Task<CanvasChange> ShowTranscriptText(IReadOnlyList<ViewModels.Designations.ITranscriptLineViewModel> lines, Settings.ScrollingTextSettings settings, Transition? transition = null);

		MediaPane? ActivePane { get; }
		Canvas? ActiveCanvas { get; }
		MediaRecordSet? ActiveRecordSet { get; }
		MediaContainer MediaContainer { get; }
		IReadOnlyArray<MediaDrawing> DescendantMediaDrawings { get; }
		IReadOnlyArray<MediaRecordSet> DescendantMediaRecords { get; }
		IReadOnlyArray<Annotations.Annotation> DescendantAnnotations { get; }
		IReadOnlyArray<Media.IMedia> DescendantMedia { get; }
		IReadOnlyArray<AnnotatedDrawing> AnnotatableDescendants { get; }
		IReadOnlyArray<CanvasDrawing> Descendants { get;}
		MediaStatus MediaStatus { get; }
		IMediaRecord? PendingMediaRecord { get; }
		ICanvasRenderer Renderer { get; }

	}
}
