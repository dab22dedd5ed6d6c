/*
 * Saves annotations onto an existing page annotation rather than creating new records. It requires
 * the base check to pass, then either an existing page annotation on the shown media under
 * HasFeature_Obsidian, or an active media record of type Treatment. Saving goes through
 * SaveAnnotationRecords with alwaysCreateNewRecords false.
 */
using OblaRo.ViewModels.Presentation;
namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IUpdateTreatmentCommand))]
public class UpdateTreatmentCommand : SaveAnnotationCommandBase, IUpdateTreatmentCommand
{
    public UpdateTreatmentCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Update Annotations";
        Category = CommandCategory.Annotation;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
    {
        if (!base.CanExecuteOverride(viewModel, caseContext))
            return false;

        return Globals.HasFeature_Obsidian
            ? GetShownMediaObsidian(viewModel).HasExistingPageAnnotation
            : viewModel?.Content.ActiveRecordSet.MediaRecord is Treatment;
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        return SaveAnnotationRecords(viewModel, alwaysCreateNewRecords: false, caseContext, status);
    }
}
