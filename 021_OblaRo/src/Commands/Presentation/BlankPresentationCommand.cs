/*
 * Toggles whether the live presentation is blanked, and records each toggle as an undoable action
 * labelled by its direction. When the Obsidian feature is on, it builds a new composition with the
 * root's visibility flipped and attaches that composition to the presentation host. Otherwise it
 * asks the presentation content to blank or unblank itself. Both paths then give focus back to the
 * selected display when no presentation display holds hotkey focus.
 */
using OblaRo.Graphics.Composition;
using OblaRo.Presentation.Commands;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IBlankPresentationCommand))]
public class BlankPresentationCommand : Command, IBlankPresentationCommand
{
    public BlankPresentationCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = Resources.Presentation_Toolbar_Blank;
        Category = CommandCategory.Presentation;
    }

    /// <summary>
    /// When nothing is being presented, both paths return Completed without changing anything.
    /// Cancelled comes only from the Obsidian path, when there is no composition to change or the
    /// composer refuses the command.
    /// </summary>
    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        IPresentationContext presentation = CommandContext.NavigationService.Presentation;

        if (Globals.HasFeature_Obsidian)
        {
            if (!presentation.IsPresenting)
                return CommandResult.Completed;

            var host = presentation.PresentationHost;
            Composition? current = host.State.Composition;
            // A missing or empty composition has nothing to hide, so the command cancels and adds
            // no undo entry.
            if (current is null || current == Composition.Empty)
                return CommandResult.Cancelled;

            // The root's current visibility sets the direction. A visible root is hidden, which
            // blanks the presentation, and a hidden root is shown again, so repeated calls
            // alternate.
            bool wasVisible = current.Root.IsVisible;
            var cmd = new SetRootVisibilityCommand(!wasVisible);
            if (!presentation.Composer.TryApply(current, cmd, out Composition updated))
                return CommandResult.Cancelled;

            // A pause is posted only when blanking. Unblanking shows the root again but posts no
            // matching resume message.
            host.Attach(updated, AttachMode.PreserveClocks);
            if (wasVisible)
                host.Post(new PauseMessage());

            // The label comes from wasVisible, which was read before the flip. A visible root
            // therefore yields "Blank Presentation".
            presentation.AddUndoAction(current, updated, host,
                new UserAction(wasVisible ? "Blank Presentation" : "Unblank Presentation"));

            // refocus the last selected display
            if (CommandContext.NavigationService.HotkeyFocusedViewModel is not IPresentationDisplayViewModelBase &&
                presentation.Displays.FirstOrDefault(d => d.IsSelected) is { } selectedDisplay)
            {
                await CommandContext.NavigationService.SetFocus(selectedDisplay, hasFocus: true);
            }

            return CommandResult.Completed;
        }

        if (presentation.IsPresenting)
        {
            // IsBlanked chooses the direction here. Blank is awaited but Unblank is not, and the
            // drawing selection is cleared only when blanking.
            if (presentation.PresentationContent.IsBlanked())
            {
                var change = presentation.PresentationContent.Unblank();
                presentation.AddUndoAction(change, new UserAction("Unblank Presentation"));
            }
            else
            {
                var change = await presentation.PresentationContent.Blank();
                presentation.AddUndoAction(change, new UserAction("Blank Presentation"));
                presentation.ClearDrawingSelection();
            }

            // Undo resets HotkeyFocusedViewModel, so this presents the last selected display
            if (CommandContext.NavigationService.HotkeyFocusedViewModel is not IPresentationDisplayViewModelBase
                && presentation.Displays.FirstOrDefault(d => d.IsSelected) is { } selectedDisplay)
            {
                await CommandContext.NavigationService.SetFocus(selectedDisplay, hasFocus: true);
            }
        }

        return CommandResult.Completed;
    }
}
