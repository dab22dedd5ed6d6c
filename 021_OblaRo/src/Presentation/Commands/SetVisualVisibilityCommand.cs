/*
 * Command asking that one visual, found by id, be shown or hidden.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation.Commands;

public sealed record SetVisualVisibilityCommand(
    Id<Visual> VisualId,
    bool IsVisible
) : CompositionCommand;
