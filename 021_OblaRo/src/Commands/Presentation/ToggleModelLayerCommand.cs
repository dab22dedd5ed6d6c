/*
 * Hides or shows a model layer's subtree by editing the set of hidden node indexes on the active
 * pane's 3D media. CanExecuteOverride admits only enabled, non-caption items whose presentation
 * owner has a content host, and ExecuteOverride checks this again before reading the host state.
 * ExecuteOverride works out the new set, records undo and redo closures over the old and new sets,
 * applies the new set, and reports the result. Apply reads the host's current composition on every
 * call, so undo and redo act on whatever is shown at that moment.
 */
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Commands;
using OblaRo.Graphics;
using static OblaRo.Graphics.Brush;
using OblaRo.Graphics.Composition;
using OblaRo.Messaging;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Toggles the visibility of one model layer's subtree, held as the hidden nodes of the
/// shown media's content fill. The change is applied in place and recorded for undo.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, As = [typeof(IToggleModelLayerCommand)])]
public class ToggleModelLayerCommand : PresentationCommandBase<ModelLayerItem>, IToggleModelLayerCommand
{
    public ToggleModelLayerCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Toggle Layer";
    }

    protected override bool CanExecuteOverride(ModelLayerItem? parameter, ICaseContext? caseContext)
    {
        return parameter is
        {
            IsEnabled: true,
            IsCaption: false,
            Owner: IPresentationViewModel { ContentHost: not null }
        }
        && base.CanExecuteOverride(parameter, caseContext);
    }

    protected override Task<CommandResult> ExecuteOverride(ModelLayerItem? item, ICaseContext? caseContext, IExecutionStatus? status)
    {
        if (item is not
        {
            IsEnabled: true,
            IsCaption: false,
            Owner: IPresentationViewModel viewModel
        }
        || viewModel.ContentHost is not IPresentationHost host)
        {
            return Task.FromResult(CommandResult.Cancelled);
        }

        var state = host.State;
        var composition = state.Composition;
        var media = composition is null
                        ? null
                        : PresentationSceneReader.FindPaneMedia(composition, PresentationSceneReader.GetActivePaneIndex(state));

        // Nodes only exist on a rendered 3D model, so there's nothing to toggle
        // anywhere else: surface that instead of silently doing nothing.
        if (media is not null && media.IsModel() && media.Style.Fill is Content content)
        {
            var current = content.HiddenNodes;
            // A visible item gets hidden by adding its subtree; showing removes the subtree and
            // its ancestors' indexes too, so every parent node on the path is unhidden as well.
            var next = item.IsVisible
                        ? current.With(item.SubtreeIndexes)
                        : current.Without(item.SubtreeIndexes.Concat(item.AncestorIndexes));

            // An unchanged set ends the command as completed without adding an undo entry or
            // sending a message.
            if (next == current)
            {
                return Task.FromResult(CommandResult.Completed);
            }

            // Only the id is captured, so undo and redo find the media again in the composition
            // that is current when they run.
            var mediaId = media.Id;

            Task Redo()
            {
                Apply(viewModel, mediaId, next);
                return Task.CompletedTask;
            }

            Task Undo()
            {
                Apply(viewModel, mediaId, current);
                return Task.CompletedTask;
            }

            // The undo entry is added first, and the change is then applied directly here rather
            // than through Redo.
            viewModel.UndoService.AddAction(new UndoRedoDelegates(Undo, Redo, new UserAction(this)));

            Apply(viewModel, mediaId, next);

            // IsVisible still holds the state from before the toggle, so a visible item is
            // reported as hidden.
            CommandContext.Messenger.Notify(item.IsVisible ? $"{item.ToggleName} hidden." : $"{item.ToggleName} shown.");
            return Task.FromResult(CommandResult.Completed);
        }

        CommandContext.Messenger.Notify("No 3D model is shown.");
        return Task.FromResult(CommandResult.Cancelled);
    }

    private static void Apply(IPresentationViewModel viewModel, Id<Visual> mediaId, ModelNodeSet hiddenNodes)
    {
        var host = viewModel.ContentHost;
        var composition = host!.State.Composition;

        // When TryApply fails, nothing is attached and the call gives no feedback.
        if (composition is not null &&
            viewModel.ViewModelContext.Composer.TryApply(composition, new SetVisualNodeVisibilityCommand(mediaId, hiddenNodes), out var next))
        {
            host.Attach(next);
        }
    }
}
