/*
 * Clears the annotations from the active pane as a single undo step. When the Obsidian flag is
 * set, both checks go to EraseCommandBase, which removes annotation and callout visuals from the
 * composition. Otherwise each annotatable drawing in the active pane records its Annotation
 * children as removed and then has its children cleared.
 */
using OblaRo.ViewModels.Presentation;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;

namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IEraseAllCommand))]
public class EraseAllCommand : EraseCommandBase, IEraseAllCommand
{
    public EraseAllCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Erase All";
        Category = CommandCategory.Annotation;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext)
    {
        if (Globals.HasFeature_Obsidian)
            return CanExecuteObsidian(viewModel, caseContext);

        // Without the flag, loaded media is enough to enable the command, even if the pane holds
        // no annotations.
        return viewModel != null && viewModel!.IsMediaLoaded;
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext, IExecutionStatus status)
    {
        if (Globals.HasFeature_Obsidian)
            return viewModel == null ? Task.FromResult(CommandResult.Cancelled) : EraseAllObsidian(viewModel);

        // Collect drawables in the active pane only
        var annotatableDescendants = viewModel?.Content.ActivePane?.Children.AnnotatableDescendants ?? ReadOnlyArray<AnnotatedDrawing>.Empty;

        var changes = new List<CanvasChange>();

        foreach (var item in annotatableDescendants)
        {
            // The change is built before Clear, so it lists the Annotation children the drawing
            // still has at that point.
            changes.Add(CanvasChange.Create(addedChildren: null, removedChildren: ReadOnlyArray.ToReadOnly(item.Children.OfType<Annotation>()), parent: item));
            item.Children.Clear();
        }

        // The per-drawing changes go into one composite CanvasChange, so one undo restores every
        // drawing's annotations.
        viewModel?.AddUndoAction(CanvasChange.Create(changes), this);

        return Task.FromResult(CommandResult.Completed);
    }
}
