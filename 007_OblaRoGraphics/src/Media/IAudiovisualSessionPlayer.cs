/*
 * Contract for a player driven by a media session: loading, transport, seeking and status queries,
 * plus a Render event that ClipPlaybackSession uses to bump its render revision.
 */
namespace OblaRo.Graphics.Media;

using System;
using System.Threading.Tasks;
using OblaRo.Spatial;
using OblaRo.Threading;

public interface IAudiovisualSessionPlayer : IDisposable, IDispatcherProvider
{
	event EventHandler Render;
	Task Load(string path);
	void Play();
	void Pause();
	void Seek(TimeSpan position, SeekPrecision precision = SeekPrecision.Exact);
	void SetRate(float rate);
	/// <summary>
	/// Volume, mute and frame skipping default to no-ops, so implementations may omit them.
	/// </summary>
	void SetVolume(float volume) { }
	void SetMuted(bool muted) { }
	void SkipFrame() { }
	void EnsureRendered();

	SizeI FrameSize { get; }
	Size DisplaySize { get; }
	PlaybackStatus Status { get; }
	TimeSpan? Position { get; }
	TimeSpan? Duration { get; }
	bool HasCurrentFrame => true;
	
	PlaybackStats? GetStats() => null;
	bool HasReachedEnd => false;
}
