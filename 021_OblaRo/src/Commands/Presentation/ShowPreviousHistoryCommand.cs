using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// A command that shows the previous media in the presentation history.
/// </summary>
/// <seealso cref="CaseScopedCommand" />
/// <seealso cref="IShowPreviousHistoryCommand" />
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowPreviousHistoryCommand))]
public class ShowPreviousHistoryCommand
    : CaseScopedCommand, IShowPreviousHistoryCommand
{
    // ---------------------------------------------------------------------------------
    #region Constructors
    // ---------------------------------------------------------------------------------


    /// <summary>
    /// Initializes a new instance of the <see cref="ShowPreviousHistoryCommand"/> class.
    /// </summary>
    /// <param name="commandContext">The <see cref="ICommandContext"/> to be injected.</param>
    public ShowPreviousHistoryCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Go Back in Presentation History";
        DisplayNameMultiLine = $"Go Back in{Str.Nl}Presentation History";
        Category = CommandCategory.Presentation;
    }


    // ---------------------------------------------------------------------------------
    #endregion
    // ---------------------------------------------------------------------------------
    #region Methods
    // ---------------------------------------------------------------------------------


    /// <summary>
    /// Executes the command against the specified case context.
    /// </summary>
    /// <param name="caseContext">A case context from which models can be read.</param>
    /// <param name="status">
    /// A status object which can be updated to report progress.
    /// </param>
    /// <returns>
    /// A <see cref="Task" /> which can be awaited until execution completes.
    /// </returns>
    protected override async Task<CommandResult> ExecuteOverride(
        ICaseContext caseContext,
        IExecutionStatus status)
    {
        var prez = CommandContext.NavigationService.Presentation;
        var history = prez.History.ReadOnly;
        var currentIndex = prez.HistoryIndex;

        // A HistoryIndex of -1 is treated as the last history entry.
        if (currentIndex == -1)
        {
            currentIndex = history.Count - 1;
        }

        // The command is cancelled when history is empty or the index is already at the first
        // entry.
        if (history.Count == 0 || currentIndex <= 0)
        {
            return CommandResult.Cancelled;
        }

        // A stale index is clamped before stepping back. With Count 5, index 7 becomes 4 and then
        // 3, and index 2 becomes 1.
        currentIndex = currentIndex.Constrain(1, history.Count - 1) - 1;
        var record = history[currentIndex];

        // Publishing is checked before HistoryIndex moves, so a refused record leaves the index
        // unchanged.
        if (!await prez.CanPublish(record))
        {
            return CommandResult.Cancelled;
        }

        // HistoryIndex is updated before the record is presented.
        prez.HistoryIndex = currentIndex;
        CommandContext.Messenger.Notify(
            $"Show Previous in History '{record.Barcode}'");

        if (Globals.HasFeature_Obsidian)
        {
            // On the Obsidian path, PresentRecord records the undo entry through prez.UndoService.
            await prez.PresentRecord(
                prez.PresentationHost,
                record,
                caseContext,
                prez.UndoService,
                new($"Show Previous in History '{record.Barcode}'"));
            return CommandResult.Completed;
        }

        var change = await prez.PresentationContent
            .ShowMedia(record);
        prez.AddUndoAction(change, new UserAction($"Show Previous in History '{record.Barcode}'"));
        return CommandResult.Completed;
    }


    // ---------------------------------------------------------------------------------
    #endregion
}
