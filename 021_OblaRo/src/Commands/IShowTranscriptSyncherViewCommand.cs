/*
 * Command type with no members of its own that takes an
 * IShowTranscriptSyncherViewCommandParameter.
 */
namespace OblaRo.Commands;

public interface IShowTranscriptSyncherViewCommand : ICommand<IShowTranscriptSyncherViewCommandParameter>
{
}
