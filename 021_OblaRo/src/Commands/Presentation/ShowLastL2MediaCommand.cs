/*
 * Shows the last child of the active media's L1 parent in the presentation view and records the
 * change for undo. The active record is found the same way as in the first-media command: through
 * the base helper when the Obsidian feature flag is set, and from the active pane's referring
 * record otherwise. Unlike that command, it loads all children of the L1 record and takes the last
 * one. Its availability check asks whether the L2 record probably has a following sibling.
 */
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
    /// <summary>
    /// Defines a command that shows the last L2 media record.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IShowLastL2MediaCommand) })]
    public class ShowLastL2MediaCommand : PresentationViewModelCommandBase, IShowLastL2MediaCommand
    {

        #region Constructors

        public ShowLastL2MediaCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Show Last";
        }

        #endregion

        #region PresentationViewModelCommandBase

        protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
        {
            if (Globals.HasFeature_Obsidian)
                return PresentationCommandHelper.HasActivePaneMediaObsidian(viewModel);

            var record = viewModel?.Content.ActivePane?.ActiveMedia?.RecordSet.ReferringRecord;
            var l2Media = record?.FindL2Media();
            // Enabled when the L2 record probably has a following sibling, meaning it is not
            // already last. A null L2 record is passed to the check as is.
            return MediaRecord.HasNextSiblingProbably(l2Media);
        }

        protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
        {
            IMediaRecord record;
            if (Globals.HasFeature_Obsidian)
            {
                var rs = await GetActiveMediaRecordObsidian(viewModel, caseContext.Repository);
                // Falls back to the media record when the record set has no referring record.
                record = rs.ReferringRecord ?? rs.MediaRecord;
            }
            else
                record = viewModel?.Content.ActivePane?.ActiveMedia?.RecordSet.ReferringRecord;

            if (record == null)
                return CommandResult.Cancelled;

            var l1 = record.FindL1Media();
            // With no L1 record or no children, nothing is shown, though Completed is still
            // returned.
            if (l1?.ChildCount > 0)
            {
                // Every child is loaded before the last one is picked. LastOrDefault yields null
                // on an empty list, which the type test below then rejects.
                await l1.LoadChildren(caseContext.Repository);
                var child = l1.Children.ReadOnly.LastOrDefault();
                if (child is IMediaRecord childMedia)
                {
                    var change = await ShowMedia(child as IMediaRecord, viewModel);
                    // The undo label follows the pattern "Show Last <type label> '<barcode>'" for
                    // the child that was shown.
                    viewModel.AddUndoAction(change, new UserAction($"Show Last {childMedia.MediaType.GetLabel()} '{childMedia.Barcode}'"));
                }
            }
            return CommandResult.Completed;
        }

        #endregion
    }
}
