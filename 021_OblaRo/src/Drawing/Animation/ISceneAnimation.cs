/*
 * A scene animation that is loaded against a case context, with an optional cancellation token,
 * and later unloaded. It carries its index, scene timeline, canvas, canvas context, time range and
 * auto-advance flag.
 */
using System.Threading;
using OblaRo.Services;

namespace OblaRo.Drawing.Animation
{
	public interface ISceneAnimation : IAnimation
	{
		Task Load(ICaseContext caseContext, CancellationToken token = default);
		Task Unload();

		bool IsLoaded { get; }
		int Index { get; }
		OffsetTimeline SceneTimeline { get; }
		ICanvasContext CanvasContext { get; }
		ScriptCanvas Canvas { get; }
		bool IsAutoAdvance { get; set; }
		TimeRange Range { get; }
	}
}
