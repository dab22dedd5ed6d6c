/*
 * Builds a fresh feedback dialog from the injected factory on each run, shows it modally and turns
 * the user's choice into a command result. No valid license is needed to run it.
 */
using OblaRo.Logging;
using OblaRo.Threading;
using OblaRo.ViewModels.Diagnostics;
using System;
using System.Threading.Tasks;

namespace OblaRo.Commands;

/// <summary>
/// This command opens a modal dialog for the user to provide feedback to OblaRo support.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ISendFeedbackCommand))]
public class SendFeedbackCommand : Command, ISendFeedbackCommand
{
    private readonly Func<IFeedbackViewModel> _feedbackFactory;
    private readonly IAppDiagnostics _diag;

    public SendFeedbackCommand(
        Func<IFeedbackViewModel> feedbackFactory,
        IAppDiagnostics diag,
        ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Send Feedback";
        _diag = diag;
        _feedbackFactory = feedbackFactory;
        ExecutionRequires.ValidLicense = false;
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        // Create feedback window.
        var feedbackModel = _feedbackFactory();
        // Awaiting the dialog keeps the command running until the user closes the window.
        var result = await feedbackModel.ShowDialog();

        // Only Cancel maps to Cancelled; any other dialog result, including No, counts as
        // Completed.
        if (result == DialogResult.Cancel)
            return CommandResult.Cancelled;

        return CommandResult.Completed;
    }
}
