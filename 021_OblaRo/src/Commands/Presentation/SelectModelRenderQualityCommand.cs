/*
 * Applies a picked render quality preset: a menu entry's nullable quality is written into the
 * shared model viewer settings, the owning canvas view model is asked to refresh its models, and a
 * user notice goes out only when the stored value actually changed.
 */
using System.Threading.Tasks;
using OblaRo.Messaging;
using OblaRo.Settings;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Presentation
{
    /// <summary>
    /// Sets the model render quality to the picked preset. The Owner is the
    /// canvas view model whose models are refreshed under the new value.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(ISelectModelRenderQualityCommand))]
    public class SelectModelRenderQualityCommand : Command<ModelRenderMenuEntry>, ISelectModelRenderQualityCommand
    {
        public SelectModelRenderQualityCommand(ICommandContext commandContext)
            : base (commandContext)
        {
            DisplayName = "Select Render Quality";
        }

        protected override bool CanExecuteOverride(ModelRenderMenuEntry parameter)
        {
            // An entry with no quality cannot run, and the base check is consulted only after both
            // null checks pass.
            return parameter != null && parameter.Quality != null && base.CanExecuteOverride(parameter);
        }

        protected override Task<CommandResult> ExecuteOverride(ModelRenderMenuEntry entry, OblaRo.Threading.IExecutionStatus status)
        {
            // A null entry or missing quality ends as Cancelled and leaves the settings untouched.
            if (entry == null || entry.Quality == null)
            {
                return Task.FromResult(CommandResult.Cancelled);
            }

            ModelRenderQuality quality = entry.Quality.GetValueOrDefault();
            ModelViewerSettings viewerSettings = this.CommandContext.AppSettings.Presentation.ModelViewer;

            // Compared before assignment, so picking Performance while Performance is already
            // stored still refreshes but sends no notice.
            bool changed = viewerSettings.RenderQuality != quality;

            // The refresh on the next line runs only when Owner is a CanvasViewModel; any other
            // owner is skipped silently.
            viewerSettings.RenderQuality = quality;
            (entry.Owner as CanvasViewModel)?.RefreshModelRenderQualities();

            if (changed)
            {
                this.CommandContext.Messenger.Notify(Describe(quality));
            }

            return Task.FromResult(CommandResult.Completed);
        }

        internal static string Describe(ModelRenderQuality quality)
        {
            switch (quality)
            {
                case ModelRenderQuality.Automatic:   return "3D models render as the app decides.";
                case ModelRenderQuality.Quality:     return "3D models render at best quality.";
                case ModelRenderQuality.Performance: return "3D models render at best performance.";
                // Any value other than the three named presets gets the custom-options text.
                default:                             return "3D models render with your custom options.";
            }
        }
    }
}
