/*
 * Command type with no members of its own that takes an IRecordCommandParameter.
 */
namespace OblaRo.Commands;

public interface IRemapMediaFilesCommand : ICommand<IRecordCommandParameter>
{
}
