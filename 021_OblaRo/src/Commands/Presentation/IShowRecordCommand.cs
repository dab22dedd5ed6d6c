/*
 * Parameterless command interface; it declares nothing beyond what the base ICommand provides.
 */
namespace OblaRo.Commands.Presentation;

public interface IShowRecordCommand : ICommand
{
}
