/*
 * Command carrying a visual's id and the model node set to hide.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation.Commands;

public sealed record SetVisualNodeVisibilityCommand(Id<Visual> VisualId, ModelNodeSet HiddenNodes) : CompositionCommand;
