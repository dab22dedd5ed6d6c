/*
 * Moves the presentation one step forward through its history list, shows that record and records
 * an undo action. The current position comes from the presentation's HistoryIndex. Nothing happens
 * when it is already at the last entry or when the presentation will not publish the record. Under
 * the Obsidian feature the record is shown through PresentRecord; otherwise ShowMedia is called
 * and its change is added to undo explicitly.
 */
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, As = [typeof(IShowNextHistoryCommand)])]
public class ShowNextHistoryCommand : CaseScopedCommand, IShowNextHistoryCommand
{
    public ShowNextHistoryCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Go Forward in Presentation History";
        DisplayNameMultiLine = "Go Forward in" + Str.Nl + "Presentation History";
        Category = CommandCategory.Presentation;
    }

    protected override async Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        var prez = CommandContext.NavigationService.Presentation;
        var history = prez.History.ReadOnly;
        var index = prez.HistoryIndex;
        // An index of -1 stands for the newest entry. For example, with 5 entries it becomes 4,
        // and the check below then cancels.
        if (index == -1)
        {
            index = history.Count - 1;
        }

        if (history.Count == 0 || index >= (history.Count - 1))
        {
            return CommandResult.Cancelled;
        }

        // The index is clamped into 0..Count-2 before the +1, so the result is always a valid
        // later entry. For example, index 1 with 5 entries gives 2.
        index = index.Constrain(0, history.Count - 2) + 1;
        var record = history[index];

        if (!await prez.CanPublish(record))
        {
            return CommandResult.Cancelled;
        }

        // The new index is stored only after CanPublish has passed, so a refused record leaves the
        // history position unchanged.
        prez.HistoryIndex = index;
        CommandContext.Messenger.Notify($"Show Next in History '{record.Barcode}'");
        if (Globals.HasFeature_Obsidian)
        {
            await prez.PresentRecord(prez.PresentationHost, record, caseContext, prez.UndoService, new UserAction($"Show Next in History '{record.Barcode}'"));
        }
        else
        {
            var change = await prez.PresentationContent.ShowMedia(record);
            prez.AddUndoAction(change, new UserAction($"Show Next in History '{record.Barcode}'"));
        }
        return CommandResult.Completed;
    }
}
