/*
 * Collapses to one pane, keeping the pane at KeepPaneIndex, which defaults to 0.
 */
using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation.Commands;

public sealed record UnsplitPanesCommand(int KeepPaneIndex = 0) : CompositionCommand;
