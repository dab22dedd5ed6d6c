/*
 * Parameterless command requesting that the two panes of a split composition be swapped.
 */
using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation.Commands;

public sealed record SwapSplitPanesCommand : CompositionCommand;
