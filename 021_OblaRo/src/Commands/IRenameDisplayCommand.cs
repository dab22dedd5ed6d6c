/*
 * Command type with no members of its own that takes an IDisplay from OblaRo.Devices.
 */
using OblaRo.Devices;

namespace OblaRo.Commands;

public interface IRenameDisplayCommand : ICommand<IDisplay>
{
}
