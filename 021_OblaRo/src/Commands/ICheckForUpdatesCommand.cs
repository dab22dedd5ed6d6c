/*
 * Command type with no members of its own that takes a CheckForUpdatesCommandParameter.
 */
namespace OblaRo.Commands;

public interface ICheckForUpdatesCommand : ICommand<CheckForUpdatesCommandParameter>
{
}
