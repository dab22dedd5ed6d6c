
namespace OblaRo.Graphics.Composition;

/// <summary>
/// Requests playback of the bound media identified by a semantic key.
/// </summary>
public sealed record PlayMediaMessage(SemanticKey Key, float? Rate = default) : PlaybackMessage;
