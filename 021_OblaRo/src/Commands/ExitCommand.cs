/*
 * Exits the application after the open case closes, cancelling when closing the case does not
 * succeed.
 */
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands;

[ServiceRegistration<IExitCommand>]
public class ExitCommand : Command, IExitCommand
{
    /// <summary>
    /// Resolved only at shutdown, after the case has closed.
    /// </summary>
    private readonly Lazy<IOblaRoContext> _oblaRoContext;

    public override string DisplayName => Globals.IsPlatformRuntimeMacOs ? "Quit OblaRo" : "Exit OblaRo";

    public ExitCommand(ICommandContext commandContext, Lazy<IOblaRoContext> oblaRoContext) : base(commandContext)
    {
        _oblaRoContext = oblaRoContext;
        // Exiting is allowed even without a valid license.
        ExecutionRequires.ValidLicense = false;
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        var caseClosed = await CommandContext.Case.CloseCase();
        if (!caseClosed)
        {
            CommandContext.Messenger.Notify("Cancelled closing.");
            return CommandResult.Cancelled;
        }

        // The case must close first; shutdown runs only after that succeeds.
        await _oblaRoContext.Value.Shutdown(userInitiatedShutdown: true);

        return CommandResult.Completed;
    }
}
