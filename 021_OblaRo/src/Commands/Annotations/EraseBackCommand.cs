/*
 * Removes the newest annotation in the active pane, taken as the one with the highest Id, and
 * records the removal for undo. When the Obsidian flag is set, EraseNewestObsidian in
 * EraseCommandBase does the work instead, ranking visuals by owner id where one exists.
 */
using OblaRo.ViewModels.Presentation;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;

namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IEraseBackCommand))]
public class EraseBackCommand : EraseCommandBase, IEraseBackCommand
{
    public EraseBackCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Erase Last Annotation";
        Category = CommandCategory.Annotation;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext)
    {
        if (Globals.HasFeature_Obsidian)
            return CanExecuteObsidian(viewModel, caseContext);

        return viewModel != null && viewModel!.IsMediaLoaded;
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext, IExecutionStatus status)
    {
        if (Globals.HasFeature_Obsidian)
            return viewModel == null ? Task.FromResult(CommandResult.Cancelled) : EraseNewestObsidian(viewModel);

        var annotations = viewModel?.Content?.ActivePane?.Children.DescendantAnnotations;
        // Null content, no active pane, or no annotations cancels the command.
        if (annotations == null || annotations!.Count == 0)
            return Task.FromResult(CommandResult.Cancelled);

        // Find the annotation with the highest id
        var newestAnnotation = annotations.OrderByDescending(a => a.Id).FirstOrDefault();

        if (newestAnnotation != null)
        {
            var parent = newestAnnotation.Parent;
            // A parentless annotation is left in place, yet the command still reports Completed.
            if (parent != null)
            {
                parent.Children.Remove(newestAnnotation);

                // The parent is passed with the annotation so that undo can return it to the same
                // drawing.
                viewModel!.AddUndoAction(newestAnnotation, parent);
            }
        }

        return Task.FromResult(CommandResult.Completed);
    }
}
