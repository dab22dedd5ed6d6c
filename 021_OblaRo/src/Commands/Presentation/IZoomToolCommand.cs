namespace OblaRo.Commands.Presentation;

/// <summary>
/// Parameterless command interface that declares nothing beyond the base ICommand contract.
/// </summary>
public interface IZoomToolCommand : ICommand
{
}
