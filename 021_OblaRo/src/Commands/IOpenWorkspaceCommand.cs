/*
 * Command type with no members of its own that takes a Workspace model as its parameter.
 */
using OblaRo.Models;

namespace OblaRo.Commands;

public interface IOpenWorkspaceCommand : ICommand<Workspace>
{
}
