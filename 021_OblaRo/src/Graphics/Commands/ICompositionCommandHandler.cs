using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Graphics.Commands;

/// <summary>
/// Applies one kind of <see cref="CompositionCommand"/> to a composition.
/// </summary>
public interface ICompositionCommandHandler<in TCommand>
    where TCommand : CompositionCommand
{
    /// <summary>
    /// Returns false with a null result when the command does not apply to the composition.
    /// </summary>
    bool TryApply(
        Composition.Composition composition,
        TCommand command,
        [NotNullWhen(true)] out Composition.Composition? result);
}
