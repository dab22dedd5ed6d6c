namespace OblaRo.Graphics.Commands;

/// <summary>
/// Finds the handler registered for a kind of <see cref="CompositionCommand"/>.
/// </summary>
public interface ICompositionCommandHandlerResolver
{
    ICompositionCommandHandler<TCommand> Resolve<TCommand>()
        where TCommand : CompositionCommand;
}
