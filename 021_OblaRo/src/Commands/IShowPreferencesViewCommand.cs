/*
 * Command type with no members of its own that takes a ShowPreferencesViewCommandParameter.
 */
namespace OblaRo.Commands;

public interface IShowPreferencesViewCommand : ICommand<ShowPreferencesViewCommandParameter>
{
}
