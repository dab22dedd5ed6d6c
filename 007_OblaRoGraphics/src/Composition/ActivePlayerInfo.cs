using OblaRo.Graphics.Media;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Represents a media player that is actively being used in the current frame along with the context it's being used in.
/// </summary>
/// <param name="Player">The underlying player reference.</param>
/// <param name="Descriptor">The media descriptor that caused the player to be created.</param>
/// <param name="VisualKey">The associated visual semantic key, where applicable; <see cref="SemanticKey.Empty"/> otherwise.</param>
public sealed record ActivePlayerInfo(IAudiovisualSessionPlayer Player, MediaDescriptor Descriptor, SemanticKey VisualKey);
