/*
 * Starts on-air presentation. It is available only when not already on air and the viewer is not
 * showing a designation list, checked through OnAirPolicies with the Obsidian feature or the
 * viewer's active ScriptCanvas otherwise.
 */
using OblaRo.Drawing.Animation;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.ViewModels;

using System;
using System.Threading.Tasks;

using Autofac;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IPublishOnAirCommand) })]
public class PublishOnAirCommand : Command, IPublishOnAirCommand
{
    public PublishOnAirCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Publish On-Air";
        Category = CommandCategory.Presentation;
        // Selection, active media and presentation mode changes all trigger a recheck, since the
        // designation-list test depends on what the viewer shows.
        InvalidatesWhen.RecordSelectionChanged = true;
        InvalidatesWhen.ActiveMediaChanged = true;
        InvalidatesWhen.PresentationModeChanged = true;
    }

    protected override bool CanExecuteOverride()
    {
        var prez = CommandContext.NavigationService.Presentation;

        var isPresentingOnAir = prez.IsPresentingOnAir;
        var designationListShown = Globals.HasFeature_Obsidian
            ? OblaRo.Presentation.Composition.OnAirPolicies.ViewerShowsDesignationList(prez)
            : prez.Viewer.ActiveCanvas is ScriptCanvas
            {
                Script: DesignationScript
            };

        return !isPresentingOnAir && !designationListShown;
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        await CommandContext.NavigationService.Presentation.StartPresenting(true);
        return CommandResult.Completed;
    }
}
