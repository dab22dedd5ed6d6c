/*
 * Gathers the designation commands, covering adding and splitting, tune-position preview and save,
 * clearing linked media and view toggles, behind IDesignationCommands. Each property resolves its
 * command through the shared command manager on every read, so this class holds no command
 * references itself.
 */
using OblaRo.Commands.Designations;

namespace OblaRo.Commands;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IDesignationCommands))]
public class DesignationCommands : IDesignationCommands
{
	public DesignationCommands(ICommandManager commandManager)
	{
		CommandManager = commandManager;
	}

	protected ICommandManager CommandManager { get; }

	/// <summary>
	/// Each property is a per-read lookup by interface type. Adding a command needs both its
	/// interface and a property here.
	/// </summary>
	public IAddDesignationCommand AddDesignation => CommandManager.Commands.Get<IAddDesignationCommand>();
	public ISplitDesignationListCommand SplitDesignationList => CommandManager.Commands.Get<ISplitDesignationListCommand>();
	public IPreviewTunePositionCommand PreviewTunePosition => CommandManager.Commands.Get<IPreviewTunePositionCommand>();
	public ISaveTunePositionCommand SaveTunePosition => CommandManager.Commands.Get<ISaveTunePositionCommand>();
	public ISaveTunePositionAndSelectNextCommand SaveTunePositionAndSelectNext => CommandManager.Commands.Get<ISaveTunePositionAndSelectNextCommand>();
	public IClearLinkedMediaCommand ClearLinkedMedia => CommandManager.Commands.Get<IClearLinkedMediaCommand>();
	public IToggleScrollingTextCommand ToggleScrollingText => CommandManager.Commands.Get<IToggleScrollingTextCommand>();
	public IToggleVideoCommand ToggleVideo => CommandManager.Commands.Get<IToggleVideoCommand>();
	public IToggleLinkSplitScreenCommand ToggleLinkSplitScreen => CommandManager.Commands.Get<IToggleLinkSplitScreenCommand>();
}
