/*
 * Command type with no members of its own whose parameter is a string.
 */
namespace OblaRo.Commands;

public interface IFeatureNotImplementedCommand : ICommand<string>
{
}
