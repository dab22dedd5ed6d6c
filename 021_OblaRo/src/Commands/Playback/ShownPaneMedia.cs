using OblaRo.Graphics;

namespace OblaRo.Commands.Playback;

/// <summary>A pane's media selection and the pane it applies to, for restore.</summary>
internal readonly record struct ShownPaneMedia(int PaneIndex, SemanticKey Key);
