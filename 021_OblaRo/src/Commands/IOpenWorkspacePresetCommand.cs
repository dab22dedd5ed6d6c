/*
 * Command type with no members of its own that takes a boxed WorkspacePresetKind value.
 */
using OblaRo.Models;

namespace OblaRo.Commands;

public interface IOpenWorkspacePresetCommand : ICommand<IBoxed<WorkspacePresetKind>>
{
}
