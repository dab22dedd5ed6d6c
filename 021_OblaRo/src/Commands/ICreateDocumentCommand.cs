/*
 * Command type with no members of its own that takes an ICreateDocumentCommandParameter.
 */
namespace OblaRo.Commands;

public interface ICreateDocumentCommand : ICommand<ICreateDocumentCommandParameter>
{
}
