/*
 * Clears the media linked to the active presentation canvas and records the change so it can be
 * undone. When Globals.HasFeature_Obsidian is set, both the availability test and the action go to
 * DesignationSceneToggles; otherwise the command works directly on an IScriptCanvas.
 */
using OblaRo.Commands.Presentation;
using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Designations;


[ServiceRegistration(CreationPolicy.Singleton, typeof(IClearLinkedMediaCommand))]
public class ClearLinkedMediaCommand : PresentationViewModelCommandBase, IClearLinkedMediaCommand
{
    public ClearLinkedMediaCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Clear Linked Media";
        Category = CommandCategory.Designations;
        Priority = 2;
    }
    
    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        if (Globals.HasFeature_Obsidian)
        {
            return DesignationSceneToggles.CanClearLinkedMedia(viewModel);
        }
        // Enabled only when the active canvas is a script canvas that has an active pane; a null
        // view model yields false.
        return viewModel?.ActiveCanvas is IScriptCanvas { ActivePane: {} };
    }
    
    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        if (Globals.HasFeature_Obsidian)
        {
            return await DesignationSceneToggles.ClearLinkedMedia(viewModel, this);
        }
        if (viewModel?.ActiveCanvas is IScriptCanvas scriptCanvas)
        {
            var change = await scriptCanvas.ClearLinkedMedia();
            // The change returned by the canvas is registered as an undo action on the view model,
            // with this command as its source.
            viewModel.AddUndoAction(change, this);
        }
        return CommandResult.Completed;
    }
}
