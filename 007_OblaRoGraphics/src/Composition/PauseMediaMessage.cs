
namespace OblaRo.Graphics.Composition;

/// <summary>
/// Requests playback suspension of the bound media identified by a semantic key.
/// </summary>
public sealed record PauseMediaMessage(SemanticKey Key) : PlaybackMessage;
