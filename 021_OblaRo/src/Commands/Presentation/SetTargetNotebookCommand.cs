/*
 * Marks one selected notebook as the target notebook and clears that flag from every notebook that
 * currently carries it. Execution reads the flagged notebooks from the case repository, resets
 * them, flags the selection, and writes all of them back in a single update. The command is
 * re-evaluated whenever record selection changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using Resources = OblaRo.Properties.Resources;

namespace OblaRo.Commands.Presentation
{
    /// <summary>
    /// Defines a command that sets the target notebook.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ISetTargetNotebookCommand) })]
    public class SetTargetNotebookCommand : RecordCommandBase, ISetTargetNotebookCommand
    {
         
        #region Constructors

        public SetTargetNotebookCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = Resources.MediaBar_SetLiveNotebook;
            Category = CommandCategory.Presentation;
            InvalidatesWhen.RecordSelectionChanged = true;
        }

        #endregion

        #region RecordCommandBase

        protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
        {
            var records = GetRecords<Notebook>(param, true, true);
            // Requires exactly one selected notebook, and excludes media and native notebooks.
            return records.Count == 1 && !records[0].IsMedia && !records[0].IsNative;
        }

        protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
        {
            var records = GetRecords<Notebook>(param, true, true);
            // The selection is read again at execution, so any count other than one cancels
            // instead of proceeding.
            if (records.Count != 1)
                return CommandResult.Cancelled;

            var target = records[0];
            // The filter limits the read to notebooks whose IsTargetNotebook flag is set, which
            // are the only ones that need clearing.
            var range = new RecordRange(new HasFlagFilter(NotebookFlags.IsTargetNotebook));

            var notebooks = await caseContext.Repository.Read(r => r.Select<Notebook>(range));
            foreach (var notebook in notebooks)
                notebook.IsTargetNotebook = false;

            // Set after the reset loop, so the target ends up flagged.
            target.IsTargetNotebook = true;

            var update = new List<Notebook>();
            // The target is excluded from the read set by AutoId and then added once. A target
            // that was already flagged is therefore written a single time, using the selected
            // instance with the flag set.
            update.AddRange(notebooks.Where(l => l.AutoId != target.AutoId));
            update.Add(target);

            await caseContext.Repository.Write(w => w.Update(update.AsReadOnlyArray()));
            return CommandResult.Completed;
        }

        #endregion
    }
}
