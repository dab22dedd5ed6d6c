/*
 * A canvas that plays a script scene by scene. It tracks a current and a pending scene, steps to
 * the next scene and can clear linked media. It toggles the text, video and linked split-screen
 * views, and exposes the layouts and element containers for its media, video, text and timeline
 * regions.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Effects;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.Drawing.Animation
{
	public interface IScriptCanvas : ICanvas
	{
		/// <summary>
		/// The toggle and visibility setters each return a Change&lt;bool&gt; for the flag they act
		/// on.
		/// </summary>
		Change<bool> ToggleText();
		Change<bool> SetTextVisibility(bool isVisible);
		Change<bool> ToggleVideo();
		Change<bool> ToggleLinkedSplitScreen();
		Change<bool> SetVideoVisibility(bool isVisible);
		bool CanShowLinkedMedia(IReadOnlyArray<MediaPane> panes, bool reuseActivePaneIfPossible);
		/// <summary>
		/// doNotAutoPlay is false by default.
		/// </summary>
		Task<CanvasChange> ShowNextScene(bool doNotAutoPlay = false);
		void InvalidateScenes();
		Task<CanvasChange> ClearLinkedMedia();

		TimelineDrawing TimelineDrawing { get; }
		TimeRange CurrentSceneRange { get; }
		/// <summary>
		/// The default interface implementation reads VideoLayout.IsVisible, so video visibility
		/// follows that layout unless an implementer overrides it.
		/// </summary>
		bool IsVideoVisible() => VideoLayout.IsVisible;
		IMediaAnimation? PendingScene { get; set; }
		IMediaAnimation? CurrentScene { get; }
		ScriptElementList Elements { get; }
		ElementContainer MediaElementContainer { get; }
		ElementContainer VideoElementContainer { get; }
		ElementContainer TextElementContainer { get; }
		ElementContainer TimelineElementContainer { get; }
		RangeLayout VideoLayout { get; }
		RangeLayout TimelineLayout { get; }
		RangeLayout TextLayout { get; }
		RangeLayout MediaLayout { get; }
		bool IsSceneEnded { get; }
		IScriptRecord? Script { get; }

		/// <summary>
		/// The timeline of the entire script.
		/// </summary>
		ITimeline? ScriptTimeline { get; }

		/// <summary>
		/// The timeline of the active scene.
		/// </summary>
		ITimeline? SceneTimeline { get; set; }
		bool IsEmpty { get; }

	}
}
