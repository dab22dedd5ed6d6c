
namespace OblaRo.Graphics.Composition;

/// <summary>
/// Requests playback repositioning of the bound media identified by a semantic key.
/// </summary>
public sealed record SeekMediaMessage(SemanticKey Key, TimeSpan Position) : PlaybackMessage;
