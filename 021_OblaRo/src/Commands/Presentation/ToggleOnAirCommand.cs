/*
 * Flips on-air presenting on and off as a singleton command. It is unavailable while the viewer
 * shows a designation list. With Globals.HasFeature_Obsidian that is decided by OnAirPolicies;
 * otherwise it holds when the active canvas is a ScriptCanvas running a DesignationScript.
 */
using OblaRo.Presentation.Composition;
using OblaRo.Drawing.Animation;
namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IToggleOnAirCommand))]
public class ToggleOnAirCommand : Command, IToggleOnAirCommand
{
    public ToggleOnAirCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Toggle On-Air";
        Category = CommandCategory.Presentation;
        // Either change can alter what the viewer shows, so availability is recomputed after both.
        InvalidatesWhen.RecordSelectionChanged = true;
        InvalidatesWhen.ActiveMediaChanged = true;
    }

    protected override bool CanExecuteOverride()
    {
        var p = CommandContext.NavigationService.Presentation;
        var showingDesignList = Globals.HasFeature_Obsidian
            ? OnAirPolicies.ViewerShowsDesignationList(p)
            : p.Viewer.ActiveCanvas is ScriptCanvas { Script: DesignationScript };
        return !showingDesignList;
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        // The current state is read first and its negation passed on, so each run reverses it.
        var isPresenting = CommandContext.NavigationService.Presentation.IsPresentingOnAir;
        await CommandContext.NavigationService.Presentation.StartPresenting(!isPresenting);
        return CommandResult.Completed;
    }
}
