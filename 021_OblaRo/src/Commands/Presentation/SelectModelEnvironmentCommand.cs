/*
 * Applies a model-viewer environment choice to the app's presentation settings, or, for the picker
 * entry, imports an HDR panorama chosen in an open-file dialog. The import passes the selected
 * path to ModelEnvironmentStore.Add, whose returned name becomes the custom environment before the
 * environment is switched to Custom. Only the picker path and a failed import show a message.
 */
using OblaRo.Graphics;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System.Threading.Tasks;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ISelectModelEnvironmentCommand))]
public class SelectModelEnvironmentCommand
    : Command<ModelEnvironmentItem>, ISelectModelEnvironmentCommand
{
    public SelectModelEnvironmentCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Select Environment";
    }

    protected override bool CanExecuteOverride(ModelEnvironmentItem parameter)
        => parameter is not null && base.CanExecuteOverride(parameter);

    protected override async Task<CommandResult> ExecuteOverride(
	    ModelEnvironmentItem item,
	    IExecutionStatus status)
	{
		if (item is null)
		    return CommandResult.Cancelled;

        var settings = CommandContext.AppSettings.Presentation.ModelViewer;

        // The picker entry imports an HDR panorama as the custom environment;
        // any other entry selects its environment, a custom one by its name.
        if (item.IsPicker)
        {
            var filters = new FileFilterList();
            filters.Add(new FileFilter("Radiance HDR panorama", ".hdr"));
            filters.Add(new FileFilter());

            var selection = await CommandContext.NavigationService.ShowOpenFileDialog(filters, null, "Add Environment");

            // Cancels on a dismissed dialog or an empty selection; when several paths come back,
            // only the first is imported.
            if (!selection.Result || selection.Paths.Count == 0)
                return CommandResult.Cancelled;

            string name;

            try
            {
                name = ModelEnvironmentStore.Add(CommandContext.FileManager.Paths, selection.Paths[0]);
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to add a model environment.", LogAspect.Presentation, ex.ToString());
                CommandContext.Messenger.Notify("The environment could not be added: " + ex.Message);
                // A failed import is logged and reported to the user but returns Completed,
                // leaving the settings unchanged.
                return CommandResult.Completed;
            }

            // The name is stored before the mode switch, the same order used below for custom
            // items chosen from the list.
            settings.CustomEnvironment = name;
            settings.Environment = ModelEnvironment.Custom;

            CommandContext.Messenger.Notify("Models reflect " + ModelEnvironmentStore.Label(name) + ".");
            return CommandResult.Completed;
        }

        // Only custom items overwrite CustomEnvironment; a built-in choice leaves the last custom
        // name in place.
        if (item.Environment == ModelEnvironment.Custom)
            settings.CustomEnvironment = item.CustomName;

        settings.Environment = item.Environment;
        return CommandResult.Completed;
    }
}
