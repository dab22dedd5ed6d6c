/*
 * Clears the viewer's content as a single undoable step, and is available only while the viewer
 * has input focus. Under Obsidian, the empty composition is attached in place of the current one.
 * Otherwise playback is paused, a blank canvas is shown, and the resulting canvas change is
 * recorded for undo.
 */
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics;
using OblaRo.Presentation.Commands;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IClearViewerCommand))]
public class ClearViewerCommand : Command, IClearViewerCommand
{
    public ClearViewerCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Clear Viewer";
        InvalidatesWhen.PresentationModeChanged = true;
    }

    protected override bool CanExecuteOverride()
    {
        return CommandContext.NavigationService.Presentation.Viewer.HasInputFocus;
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        IViewerViewModel viewer = this.CommandContext.NavigationService.Presentation.Viewer;

        // Native help is hidden before either path runs.
        viewer.HideNativeHelp();

        if (Globals.HasFeature_Obsidian)
        {
            // The current composition is read before the attach, so the undo entry holds the state
            // from before the clear.
            Composition composition = viewer.ContentHost.State.Composition;
            var empty = Composition.Empty;
            viewer.ContentHost.Attach(empty, AttachMode.PreserveClocks);
            viewer.AddUndoAction(composition, empty, viewer.ContentHost, this);
            return CommandResult.Completed;
        }

        // The pause is awaited before the blank canvas is shown.
        await this.CommandContext.NavigationService.Presentation.Viewer.Content.Timeline.Pause();

        CanvasChange change = await this.CommandContext.NavigationService.Presentation.Viewer.Content.ShowBlankCanvas();

        // The command itself, rather than a titled UserAction, is passed with the change.
        this.CommandContext.NavigationService.Presentation.Viewer.AddUndoAction(change, this);

        return CommandResult.Completed;
    }
}
