/*
 * Shows the first child of the active media's L1 parent in the presentation view and records the
 * change for undo. Both the availability check and the record lookup branch on the Obsidian
 * feature flag. With the flag, the active record comes from the base helper, preferring the
 * referring record over the media record. Without it, the active pane's referring record is used.
 * Execution reads the child at index 0 from the repository, shows it, and adds an undo action.
 */
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
    /// <summary>
    /// Defines a command that shows the first L2 media record.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IShowFirstL2MediaCommand) })]
    public class ShowFirstL2MediaCommand : PresentationViewModelCommandBase, IShowFirstL2MediaCommand
    {

        #region Constructors

        public ShowFirstL2MediaCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Show First";
        }

        #endregion

        #region PresentationViewModelCommandBase

        protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
        {
            if (Globals.HasFeature_Obsidian)
                return PresentationCommandHelper.HasActivePaneMediaObsidian(viewModel);

            var record = viewModel?.Content.ActivePane?.ActiveMedia?.RecordSet.ReferringRecord;
            if (record == null)
                return false;

            var l2Media = record.FindL2Media();
            // Enabled only when the L2 record's DisplayOrder exceeds 1, meaning it is not already
            // first. A null L2 record gives null, which counts as false.
            return l2Media?.DisplayOrder > 1;
        }

        protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
        {
            IMediaRecord record;
            if (Globals.HasFeature_Obsidian)
            {
                var rs = await GetActiveMediaRecordObsidian(viewModel, caseContext.Repository);
                record = rs.ReferringRecord ?? rs.MediaRecord;
            }
            else
                record = viewModel?.Content.ActivePane?.ActiveMedia?.RecordSet.ReferringRecord;

            if (record == null)
                return CommandResult.Cancelled;

            var l1 = record.FindL1Media();
            // A null L1 record or a ChildCount of zero skips the display but still reports
            // Completed.
            if (l1?.ChildCount > 0)
            {
                // Only the child at index 0 is fetched, inside a repository read, rather than
                // loading every child.
                var child = await caseContext.Repository.Read(r => l1.GetChildAt(0, r));
                // Children that are not media records are ignored.
                if (child is IMediaRecord childMedia)
                {
                    var change = await ShowMedia(child as IMediaRecord, viewModel);
                    // The undo entry is labelled with the media type label and barcode of the
                    // child that was shown.
                    viewModel.AddUndoAction(change, new UserAction($"Show First {childMedia.MediaType.GetLabel()} '{childMedia.Barcode}'"));
                }
            }
            return CommandResult.Completed;
        }

        #endregion
    }
}
