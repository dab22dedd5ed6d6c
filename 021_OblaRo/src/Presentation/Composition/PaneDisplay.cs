using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// LinkedInfo stays null unless ContentInfo is set to another instance; an equal but distinct copy
/// still counts as linked.
/// </summary>
public sealed record PaneDisplay( int PaneIndex, MediaDisplayInfo? DisplayInfo )
{
  /// <summary>This composite's own content, excluding any linked media. Used by linked-media
  /// mirroring, which composes a remote composite with only its own content.</summary>
  public MediaDisplayInfo? ContentInfo { get; init; } = DisplayInfo;

  /// <summary>Additional media linked to this composite, applied after composition.</summary>
  public MediaDisplayInfo? LinkedInfo => ReferenceEquals( DisplayInfo, ContentInfo ) ? null : DisplayInfo;
}
