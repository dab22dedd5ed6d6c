/*
 * Erases the annotations under the context-menu target. When the Obsidian flag is set,
 * EraseContextualObsidian in EraseCommandBase handles it. Otherwise the contextual items are
 * mapped to Annotations, each is removed from its parent, and one undo entry is recorded.
 */
using OblaRo.ViewModels.Presentation;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;

namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IEraseContextualCommand))]
public class EraseContextualCommand : EraseCommandBase, IEraseContextualCommand
{
    public EraseContextualCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Erase";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext)
    {
        if (Globals.HasFeature_Obsidian)
            return HasErasableContextualTarget(viewModel);

        // Without the flag, any contextual item enables the command, even one that is not an
        // annotation.
        return viewModel?.ContextualContent.ReadOnly.Any() ?? false;
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext, IExecutionStatus status)
    {
        if (viewModel == null)
            return Task.FromResult(CommandResult.Cancelled);

        if (Globals.HasFeature_Obsidian)
            return EraseContextualObsidian(viewModel);

        // An AnnotationDrawing stands for its owning Annotation and other items are cast directly.
        // Anything that yields no Annotation is dropped by OfType.
        var annotations = ReadOnlyArray.ToReadOnly(viewModel.ContextualContent.ReadOnly.Select(r => r is AnnotationDrawing adrawing ? adrawing.Owner : r as Annotation).OfType<Annotation>()) ?? ReadOnlyArray<Annotation>.Empty;

        var changes = new List<CanvasChange>();
        var parents = new List<AnnotatedDrawing>();

        foreach (var annotation in annotations)
        {
            // The parent and the change are captured before Remove, so the change names the
            // drawing the annotation came from.
            parents.Add(annotation.Parent!);
            changes.Add(CanvasChange.Create(addedChild: null, removedChild: annotation!, parent: annotation.Parent!));
            annotation.Parent?.Children.Remove(annotation);
        }

        // A single removal uses the annotation-and-parent undo overload, as EraseBackCommand does.
        // Any other count goes into one composite CanvasChange.
        if (changes.Count == 1)
            viewModel!.AddUndoAction(annotations[0], parents[0]);
        else
            viewModel!.AddUndoAction(CanvasChange.Create(changes), this);

        return Task.FromResult(CommandResult.Completed);
    }
}
