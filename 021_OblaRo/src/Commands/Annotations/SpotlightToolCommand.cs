using OblaRo.Commands.Presentation;
using OblaRo.Presentation;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Annotations;

/// <summary>
/// Command to toggle the spotlight annotation tool.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ISpotlightToolCommand) })]
public class SpotlightToolCommand : PresentationCommandBase, ISpotlightToolCommand
{
    /// <summary>
    /// Initializes a new instance of the SpotlightToolCommand class.
    /// </summary>
    public SpotlightToolCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Spotlight";
        Category = CommandCategory.Annotation;
    }

    /// <inheritdoc />
    protected override Task<CommandResult> ExecuteOverride(ICaseContext caseContext, Threading.IExecutionStatus status)
    {
        // The active tool is kept in shared application settings, so this toggle changes the tool
        // for everything reading them.
        var toolSettings = CommandContext.AppSettings.Presentation.ToolSettings;
        // Switching off always selects Select, not whichever tool was active before Spotlight.
        toolSettings.Tool = toolSettings.Tool == PresentationTool.Spotlight
            ? PresentationTool.Select
            : PresentationTool.Spotlight;
        // The change is synchronous and always reports completed.
        return Task.FromResult(CommandResult.Completed);
    }
}
