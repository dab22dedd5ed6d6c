/*
 * Playback message requesting play, optionally at a given rate.
 */
namespace OblaRo.Graphics.Composition;

public sealed record PlayMessage(float? Rate = null) : PlaybackMessage();
