using System.Threading.Tasks;
using OblaRo.Commands;
using OblaRo.Settings;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Toggles a single render pass within the custom render settings.
/// The command doesn't mean anything outside the Custom quality.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, As = [typeof(IToggleModelRenderPassCommand)])]
public class ToggleModelRenderPassCommand : Command<ModelRenderMenuEntry>, IToggleModelRenderPassCommand
{
    public ToggleModelRenderPassCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Toggle Render Pass";
    }

    protected override bool CanExecuteOverride(ModelRenderMenuEntry? parameter)
    {
        return parameter is { Pass: not null } && base.CanExecuteOverride(parameter);
    }

    protected override Task<CommandResult> ExecuteOverride(ModelRenderMenuEntry? entry, Threading.IExecutionStatus? status)
    {
        if (entry?.Pass is not { } pass)
        {
            return Task.FromResult(CommandResult.Cancelled);
        }

        var modelViewer = CommandContext.AppSettings.Presentation.ModelViewer;
        var canvasViewModel = entry.Owner as CanvasViewModel;

        // Outside Custom quality, the custom pass flags are left untouched.
        if (modelViewer.RenderQuality != ModelRenderQuality.Custom)
        {
            // Another quality is active: nothing is toggled, the menu is only brought back in sync.
            canvasViewModel?.RefreshModelRenderQualities();
            return Task.FromResult(CommandResult.Cancelled);
        }

        // The new state is derived from the stored custom flag, not from the menu entry, so a menu
        // that is out of date cannot flip a pass the wrong way.
        var enabled = !modelViewer.GetCustomPass(pass);
        modelViewer.SetCustomPass(pass, enabled);
        // The menu is refreshed after every toggle so its checks match the settings just written.
        canvasViewModel?.RefreshModelRenderQualities();

        CommandContext.Messenger.Notify($"{entry.Label}: {(enabled ? "on" : "off")}.");
        return Task.FromResult(CommandResult.Completed);
    }
}
