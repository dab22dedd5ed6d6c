namespace OblaRo.Graphics.Commands;

/// <summary>
/// A change a graphic has asked to make to its current composition.
/// </summary>
public abstract record CompositionCommand;
