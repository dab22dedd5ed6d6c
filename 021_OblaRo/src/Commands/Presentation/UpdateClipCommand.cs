/*
 * Saves annotations onto an existing clip rather than creating new records. It is available only
 * when the base check passes and a clip already exists. With HasFeature_Obsidian that means the
 * shown media has an existing clip; otherwise the active record set's media record must be a Clip.
 * Execution hands off to SaveAnnotationRecords with alwaysCreateNewRecords set to false.
 */
using OblaRo.ViewModels.Presentation;
namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IUpdateClipCommand))]
public class UpdateClipCommand : SaveAnnotationCommandBase, IUpdateClipCommand
{
    public UpdateClipCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Update Clip";
        Category = CommandCategory.Playback;
        InvalidatesWhen.PlaybackStateChanged = true;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
    {
        if (!base.CanExecuteOverride(viewModel, caseContext))
            return false;

        // In the non-Obsidian branch a null viewModel makes the is-test false, so the command is
        // disabled.
        return Globals.HasFeature_Obsidian
            ? GetShownMediaObsidian(viewModel).HasExistingClip
            : viewModel?.Content.ActiveRecordSet.MediaRecord is Clip;
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        return SaveAnnotationRecords(viewModel, alwaysCreateNewRecords: false, caseContext, status);
    }
}
