using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation.Commands;

/// <summary>Show or hide the entire composition.</summary>
public sealed record SetRootVisibilityCommand(bool IsVisible) : CompositionCommand;
