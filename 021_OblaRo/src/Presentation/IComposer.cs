using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation;

/// <summary>
/// Applies composition commands through the handler registered for each command type.
/// </summary>
public interface IComposer
{
    /// <summary>
    /// Returns false with a null result when the command does not apply to the composition.
    /// </summary>
    bool TryApply<TCommand>(
        OblaRo.Graphics.Composition.Composition composition,
        TCommand command,
        [NotNullWhen(true)] out OblaRo.Graphics.Composition.Composition? result)
        where TCommand : CompositionCommand;
}
