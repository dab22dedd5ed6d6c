/*
 * Defines playback commands as sealed records deriving from PlaybackMessage, one type per command.
 */
using OblaRo.Graphics.Media;
 
namespace OblaRo.Graphics.Composition {
 
    // Playback messages.
 
    public sealed record PauseMessage : PlaybackMessage;
 
    /// <summary>
    /// Precision defaults to Exact when only a position is given.
    /// </summary>
    public sealed record SeekMessage(
        TimeSpan Position,
        SeekPrecision Precision = SeekPrecision.Exact)
        : PlaybackMessage;
 
    public sealed record SetRateMessage(float Rate) : PlaybackMessage;
 
    public sealed record SeekToCueStartMessage : PlaybackMessage;
 
    public sealed record SeekToTimelineStartMessage : PlaybackMessage;
}
