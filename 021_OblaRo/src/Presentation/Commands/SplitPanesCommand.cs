using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;

namespace OblaRo.Presentation.Commands;

/// <summary>
/// Splits the presentation into <c>PaneCount</c> panes along
/// <paramref name="Orientation"/>, separated by <paramref name="GapSize"/>.
/// </summary>
public sealed record SplitPanesCommand(
    SplitterOrientation Orientation,
    int PaneCount,
    float GapSize,
    MediaDescriptor LastPaneMedia,
    int FirstPaneIndex = 0) : CompositionCommand;
