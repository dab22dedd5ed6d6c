/*
 * Resolves the handler for a command type from the Autofac lifetime scope given at construction.
 */
using Autofac;
using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation.Commands;

[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ICompositionCommandHandlerResolver) })]
public class CommandHandlerResolver(ILifetimeScope scope) : ICompositionCommandHandlerResolver
{
  // Autofac throws when no handler is registered for TCommand.
  public ICompositionCommandHandler<TCommand> Resolve<TCommand>()
    where TCommand : CompositionCommand
    => scope.Resolve<ICompositionCommandHandler<TCommand>>();
}
