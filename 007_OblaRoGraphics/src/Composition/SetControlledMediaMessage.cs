
namespace OblaRo.Graphics.Composition;

/// <summary>
/// Requests that a graphics runtime select the bound media identified by a semantic key for
/// subsequent application-driven control.
/// </summary>
/// <param name="Key">
/// The semantic binding key of the media to be controlled, or <see langword="null"/> to clear
/// the explicit controlled media selection.
/// </param>
public sealed record SetControlledMediaMessage(SemanticKey? Key) : PlaybackMessage;
