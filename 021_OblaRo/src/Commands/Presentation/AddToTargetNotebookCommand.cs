using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
    /// <summary>
    /// Adds the selected records to the target <see cref="Notebook"/>
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IAddToTargetNotebookCommand))]
    public class AddToTargetNotebookCommand : PresentationViewModelCommandBase, IAddToTargetNotebookCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddToTargetNotebookCommand" /> class.
        /// </summary>
        /// <param name="commandContext">The command context.</param>
        public AddToTargetNotebookCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            // This is the label the command shows to the user.
            DisplayName = "Add to Target Notebook";
        }

        /// <summary>
        /// Execution Override
        /// </summary>
        /// <param name="viewModel">The view model.</param>
        /// <param name="caseContext">The case context.</param>
        /// <param name="status">The status.</param>
        /// <returns></returns>
        protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
        {
            // Before adding records, ensure any pending annotation save has completed
            // to avoid race conditions with annotation data
            await WaitForPendingAnnotationSave();

            // Get the records to add (may be in-selection or side-pane, and may show a dialog if so)
            IReadOnlyArray<IMediaRecord> records;
            // Records are gathered in one of two ways depending on the feature flag. Both ways may
            // show a dialog.
            if (Globals.HasFeature_Obsidian)
                records = await GetShownRecordsObsidian<IMediaRecord>(viewModel, getAttachmentsIfPossible: true, caseContext);
            else
                records = GetRecords<IMediaRecord>(viewModel, getAttachmentsIfPossible: true);
            // An empty set cancels the command before anything is added.
            if (records.Count == 0)
                return CommandResult.Cancelled;

            // Add the records to the target notebook
            var addedNotebooks = await CommandContext.NavigationService.Presentation.AddToTargetNotebook(records);

            // Determine if we need to scroll to the newly added notebook
            var parent = addedNotebooks.FirstOrDefault()?.Parent;
            // In this mode the code treats an IViewerViewModel as not presenting, so the media bar
            // scrolls only for that kind of view model.
            bool scrollIfNotPresenting = CommandContext.AppSettings.MediaBar.AddToTargetNotebookBehavior == MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItemsIfNotPresenting;
            // ScrollToManuallyAddedItems always scrolls. Any other setting never scrolls.
            bool scroll = CommandContext.AppSettings.MediaBar.AddToTargetNotebookBehavior == MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItems || (scrollIfNotPresenting && viewModel is IViewerViewModel);

            // Notify the media bar to scroll to the last record
            if (!(parent is null) && scroll)
            {
                // The last added notebook is shown, but the parent comes from the first one. A
                // non-null parent means at least one notebook was added, so Last() cannot throw
                // here.
                var message = new ShowInMediaBarMessage(addedNotebooks.Last(), parent);
                // The send is not awaited, so the command completes without waiting for the media
                // bar.
                this.CommandContext.Messenger.SendAsync(message).HandleFaulted();
            }

            // This result is returned whether or not a scroll was requested.
            return CommandResult.Completed;
        }
    }
}
