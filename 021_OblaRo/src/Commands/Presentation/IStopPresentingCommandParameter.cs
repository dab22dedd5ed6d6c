namespace OblaRo.Commands.Presentation;

/// <summary>
/// Represents the parameter for the stop presenting command.
/// </summary>
public interface IStopPresentingCommandParameter
{
    /// <summary>
    /// Gets a value indicating whether the primary display should not be set to black before
    /// stopping the presentation.
    /// </summary>
    bool DoNotBlankFirst { get; }
}
