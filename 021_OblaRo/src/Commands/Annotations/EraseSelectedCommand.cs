/*
 * Erases the selected annotations in a presentation view and records an undo step. When the
 * Obsidian feature flag is on, both the availability check and the erase go through
 * HasErasableSelection and EraseSelectedObsidian. Otherwise the command resolves the selection to
 * Annotation objects, detaches each one from its parent drawing, and registers an undo entry for
 * the result.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.ViewModels.Presentation;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;

namespace OblaRo.Commands.Annotations;

[Service<IEraseSelectedCommand>(CreationPolicy.Singleton)]
public class EraseSelectedCommand : EraseCommandBase, IEraseSelectedCommand
{
    public EraseSelectedCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Erase Selected";
        Category = CommandCategory.Annotation;
        Priority = 10;
    }

    [SuppressMessage("Style", "U2U1004:Simplify Conditional Expression", Justification = "<Pending>")]
    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
    {
        if (Globals.HasFeature_Obsidian)
        {
            return HasErasableSelection(viewModel);
        }
        
        // Without the flag, the command is enabled only when the selection holds at least one
        // Annotation; a null view model gives null, and so false.
        var selectedAnnotations = viewModel?.SelectedContent
                                            .ReadOnly
                                            .ToReadOnlyWhereOfType<Annotation>();
        return selectedAnnotations is {Count: > 0};
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        if (Globals.HasFeature_Obsidian)
        {
            return viewModel is not null
                ? EraseSelectedObsidian(viewModel)
                : Task.FromResult(CommandResult.Cancelled);
        }
        
        // A selected drawing maps to its owning annotation and an annotation maps to itself;
        // anything else, or a drawing with no owner, is dropped.
        var selectedAnnotations = viewModel?.SelectedContent.SelectToReadOnlyWhereNotNull(r => (r as AnnotationDrawing)?.Owner
                                                                                               ?? r as Annotation) 
                                  ?? ReadOnlyArray<Annotation>.Empty;
        
        var undoActions = new List<CanvasChange>();
        var changedParents = new List<AnnotatedDrawing>();
        var erasedAnnotations = new List<Annotation>();

        foreach (var annotation in selectedAnnotations)
        {
            var parent = annotation.Parent;

            // Annotations with no parent are skipped and get no undo entry.
            if (parent is not null)
            {
                changedParents.Add(parent);
                erasedAnnotations.Add(annotation);
                undoActions.Add(CanvasChange.Create(null, annotation, parent));
                parent.Children.Remove(annotation);
            }
        }

        // A single erase records the annotation and its parent directly. Zero or several erases
        // are bundled into one grouped CanvasChange.
        if (undoActions.Count == 1)
        {
            viewModel?.AddUndoAction(erasedAnnotations[0], changedParents[0]);
        }
        else
        {
            viewModel?.AddUndoAction(CanvasChange.Create(undoActions, false), this);
        }

        return Task.FromResult(CommandResult.Completed);
    }
}
