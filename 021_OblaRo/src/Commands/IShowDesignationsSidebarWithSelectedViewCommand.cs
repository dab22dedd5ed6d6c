/*
 * Command type with no members of its own that takes an IShowMediaSidebarViewCommandParameter.
 */
namespace OblaRo.Commands;

public interface IShowDesignationsSidebarWithSelectedViewCommand : ICommand<IShowMediaSidebarViewCommandParameter>
{
}
