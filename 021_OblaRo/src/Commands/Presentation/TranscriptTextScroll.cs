using OblaRo.Graphics;
using static OblaRo.Graphics.Brush;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Interaction;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Moves the manual transcript one wheel step. The input carries the direction only; the step
/// size is a preference, converted to lines here once the line height is known. Committed as a
/// folding edit, so a whole sweep of motion reverses in one Ctrl+Z.
/// </summary>
internal static class TranscriptTextScroll
{
    internal static bool HasTranscriptText(IPresentationViewModel? viewModel)
    {
        var host = viewModel?.ContentHost;
        return host is not null && FindManualTranscript(host.State.Composition) is not null;
    }

    internal static CommandResult Scroll(IPresentationViewModel? viewModel, bool down, ScrollingTextSettings settings)
    {
        var host = viewModel?.ContentHost;
        if (host is null)
        {
            return CommandResult.Cancelled;
        }

        var composition = host.State.Composition;
        var visual = FindManualTranscript(composition);
        if (visual is null)
        {
            return CommandResult.Cancelled;
        }

        // Line height is the font size times line spacing times 1.29; for example, 20 × 1.5 × 1.29
        // = 38.7 units.
        var lineHeight = settings.TextStyle.Format.FontSize * settings.LineSpacing * 1.29f;
        // A zero or negative line height would make the division below meaningless, so the scroll
        // is refused instead.
        if (lineHeight <= 0f)
        {
            return CommandResult.Cancelled;
        }

        // The step size is divided into lines: a 77.4 step with a 38.7 line height gives 2 lines,
        // negated when scrolling up.
        var delta = settings.ScrollingTextStepSize / lineHeight * (down ? 1f : -1f);
        var command = new ScrollTranscriptTextCommand(visual.Id, delta);

        // A rejected scroll still reports Completed but records no undo entry.
        if (!viewModel!.ViewModelContext.Composer.TryApply(composition, command, out var next))
        {
            return CommandResult.Completed;
        }

        host.Attach(next);

        // FoldsIntoPrevious merges consecutive wheel steps into one edit, so Ctrl+Z restores the
        // position from before the whole sweep.
        viewModel.UndoService.RecordInteractionCommit(new InteractionCommit(composition, next, host, new UserAction(UserActionType.TranscriptScrolled))
        {
            FoldsIntoPrevious = true
        });

        return CommandResult.Completed;
    }

    private static Graphics.Visual? FindManualTranscript(Graphics.Composition.Composition composition)
    {
        // Only a transcript that has a manual line offset counts, and the first match in the tree
        // is used.
        return composition.Root.FindFirstVisual(v => v.IsTranscriptText() && v.Style.Fill is Brush.Transcript { ManualLineOffset: not null });
    }
}
