/*
 * Command type with no members of its own that takes an
 * IShowDesignationWizardViewCommandParameter.
 */
namespace OblaRo.Commands;

public interface IShowDesignationsWizardViewCommand : ICommand<IShowDesignationWizardViewCommandParameter>
{
}
