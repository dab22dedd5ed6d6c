using OblaRo.Graphics;
using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation.Commands;

/// <summary>create a callout</summary>
/// <remarks>the source and the veil are placed on the media, any earlier veil there being hidden; the popup, the connector and the source overlay
///   are placed on the `overlays` layer, above the callouts already there</remarks>
public sealed record CreateCalloutCommand
(
  Id<Visual> Media,
  Visual Source,
  Visual Popup,
  Visual? Connector,
  Visual? SourceOverlay,
  Visual? Veil
) : CompositionCommand;
