/*
 * Duplicates the annotations under the context-menu target as one undoable edit, then selects the
 * copies. When the Obsidian feature flag is set, both the enable check and execution go to the
 * base class's contextual helpers. Otherwise each Annotation among the contextual items is cloned
 * and shifted by (20, 20) through a MoveInteraction. The clone is then added to the original's
 * parent and recorded as a CanvasChange.
 */
using OblaRo.ViewModels.Presentation;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;

namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IDuplicateContextualCommand))]
public class DuplicateContextualCommand : AnnotationCommandBase, IDuplicateContextualCommand
{
    public DuplicateContextualCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Duplicate Annotation";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext)
    {
        if (Globals.HasFeature_Obsidian)
            return HasContextualAnnotation(viewModel);

        if (viewModel == null)
            return false;

        // Without the flag, the command is enabled when any contextual item is an IAnnotation.
        return viewModel.ContextualContent.ReadOnly.OfType<IAnnotation>().Any();
    }

    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext, IExecutionStatus status)
    {
        if (Globals.HasFeature_Obsidian)
            return viewModel == null ? CommandResult.Cancelled : await DuplicateObsidian(viewModel);

        var annotations = viewModel?.ContextualContent.ReadOnly.ToReadOnlyWhereOfType<Annotation>();
        // A null view model, or no Annotation among the contextual items, cancels before anything
        // is cloned or recorded.
        if (annotations is null || annotations.Count == 0)
            return CommandResult.Cancelled;

        var added = new List<Annotation>();
        var changes = new List<CanvasChange>();

        foreach (var annotation in annotations)
        {
            var parent = annotation?.Parent;
            // An annotation with no parent is skipped, so it gets no clone and no change entry.
            if (parent is null)
                continue;

            // Offset the duplicate down-right by 20 units for visual separation
            var offset = new Vector(20, 20);
            var cloned = (Annotation)annotation!.Clone(true, false, false, true);
            // The shift is applied to the clone through a move interaction, with Translate then
            // End, before the clone is given a parent.
            var move = cloned.BeginInteraction<MoveInteraction>(viewModel!.CanvasContext);
            move.Translate(ref offset);
            move.End();

            added.Add(cloned);
            parent.Children.Add(cloned);
            changes.Add(CanvasChange.Create(addedChild: cloned, removedChild: null, parent));
        }

        // One change gets a named user action, for example "Duplicate " followed by the clone's
        // display name. Several changes, or none if every annotation was skipped, are wrapped into
        // one composite CanvasChange so that a single undo covers them all.
        if (changes.Count == 1)
        {
            var action = new UserAction("Duplicate " + added[0].DisplayName);
            viewModel!.AddUndoAction(changes[0], action);
        }
        else
        {
            viewModel!.AddUndoAction(CanvasChange.Create(changes), this);
        }

        // Let UI process delayed renders
        await Task.Delay(100);

        // The clones become the selection, replacing whatever was selected before.
        viewModel!.SelectedContent.SetItems(added.AsReadOnlyArray());

        return CommandResult.Completed;
    }
}
