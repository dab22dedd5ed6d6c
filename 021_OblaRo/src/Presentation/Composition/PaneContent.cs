/*
 * Holds one pane's index, its pane and scroller visuals, its optional current media with
 * descriptor and record, and the full list of that pane's media.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Media;
using OblaRo.Models;

namespace OblaRo.Presentation.Composition;

public sealed record PaneContent(
  int PaneIndex,
  Visual Pane,
  Visual Scroller,
  Visual? Media,
  MediaDescriptor? Descriptor,
  IMediaRecord? Record,
  IReadOnlyList<PaneMediaContent> AllMedia );
