/*
 * Command carrying the split orientation and gap used when toggling split screen.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation.Commands;

public sealed record ToggleSplitScreenCommand(SplitterOrientation Orientation, float GapSize) : CompositionCommand;
