using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation.Commands;

/// <summary>
/// Command for adding a <see cref="Graphics.Visual"/> to a composition.
/// </summary>
/// <param name="Visual">The visual to add.</param>
/// <param name="Parent">Parent id.</param>
public sealed record AddVisualCommand(Graphics.Visual Visual, Id<Graphics.Visual> Parent) : CompositionCommand;
