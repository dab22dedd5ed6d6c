/*
 * Opens the designation highlighter editor for the current case and reports success only when the
 * dialog is confirmed.
 */
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands;

[ServiceRegistration<IEditHighlightersCommand>]
public class EditHighlightersCommand(Func<ICaseContext, IEditHighlightersViewModel> editHighlightersFactory,
    ICommandContext commandContext) : CaseScopedCommand(commandContext), IEditHighlightersCommand
{
    private readonly Func<ICaseContext, IEditHighlightersViewModel> _editHighlightersFactory = editHighlightersFactory;

    public override string DisplayName => "Edit Designation Highlighters";
    public override string DisplayNameMultiLine => "Edit Designation" + Str.Nl + "Highlighters";

    protected override async Task<CommandResult> ExecuteOverride(ICaseContext caseContext,
        IExecutionStatus status)
    {
        // A new view model is built for each run from the case context.
        var result = await _editHighlightersFactory(caseContext).ShowDialog();
        // Any result other than Yes ends the command as cancelled, with no message.
        if (result != DialogResult.Yes)
        {
            return CommandResult.Cancelled;
        }

        CommandContext.Messenger.Notify("Updated highlighters.");
        return CommandResult.Completed;
    }
}
