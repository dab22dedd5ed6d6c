/*
 * A scene animation tied to a media record, with a wait timeline, auto-advance state and a flag
 * for the script's last scene.
 */
using OblaRo.Models;

namespace OblaRo.Drawing.Animation
{
	public interface IMediaAnimation : ISceneAnimation
	{
		bool DidAutoAdvanceTo { get; set; }
		bool IsLastInScript { get; }
		ITimeline WaitTimeline { get; }
		IMediaRecord Record { get; }
	}
}
