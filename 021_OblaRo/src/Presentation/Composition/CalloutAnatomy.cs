using System.Collections.Immutable;
using OblaRo.Graphics;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// The visuals a callout is made of: the source that stays put, its popup, the
/// connector between the two, an overlay over the source, and the veil.
/// </summary>
public sealed record CalloutAnatomy(
    Visual Source,
    Visual Popup,
    Visual Connector,
    Visual SourceOverlay,
    Visual Veil);
