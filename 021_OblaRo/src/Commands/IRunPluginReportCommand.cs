/*
 * Command type with no members of its own that takes a PluginReportMenuItem.
 */
namespace OblaRo.Commands;

public interface IRunPluginReportCommand : ICommand<PluginReportMenuItem>
{
}
