/*
 * Two annotation-save commands. SaveTreatmentCommand is enabled only when the shown media is a
 * page, and saves through the shared base routine. SaveTreatment2Command has no logic of its own:
 * it forwards both its check and its execution to the registered SaveTreatment command, giving a
 * second entry under another display name.
 */
using System.Threading.Tasks;
using OblaRo;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

// ReSharper disable once CheckNamespace
namespace OblaRo.Commands.Presentation
{
    [ServiceRegistration(CreationPolicy.Singleton)]
    public class SaveTreatment2Command : PresentationViewModelCommandBase, ISaveTreatment2Command
    {
        public SaveTreatment2Command(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Save Annotations (Alternate)";
            Category = CommandCategory.Annotation;
        }

        protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
        {
            // The target is looked up from the command manager, so enablement always matches the
            // primary command.
            return this.CommandContext.CommandManager.Commands.Presentation.SaveTreatment.CanExecute(viewModel);
        }

        protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
        {
            // Only the view model is forwarded; this call's case context and execution status are
            // not passed on.
            return this.CommandContext.CommandManager.Commands.Presentation.SaveTreatment.Execute(viewModel);
        }
    }

    [ServiceRegistration(CreationPolicy.Singleton)]
    public class SaveTreatmentCommand : SaveAnnotationCommandBase, ISaveTreatmentCommand
    {
        public SaveTreatmentCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Save Annotations";
            Category = CommandCategory.Annotation;
        }

        protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
        {
            // The base check must pass before the media type is considered.
            if (!base.CanExecuteOverride(viewModel, caseContext))
            {
                return false;
            }

            if (Globals.HasFeature_Obsidian)
            {
                var shownMedia = GetShownMediaObsidian(viewModel);
                return shownMedia.HasPage;
            }

            // Null-conditional access turns a missing view model or source record into false; only
            // a Page result enables saving.
            return viewModel?.Content.ActiveRecordSet.MediaSourceRecord?.FindL2Media() is Page;
        }

        protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext, IExecutionStatus status)
        {
            return SaveAnnotationRecords(viewModel, true, caseContext, status);
        }
    }
}
