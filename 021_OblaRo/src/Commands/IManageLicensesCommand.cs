/*
 * Command type with no members of its own that takes ILicenseActivationParameters from
 * OblaRo.Licensing.
 */
using OblaRo.Licensing;

namespace OblaRo.Commands;

public interface IManageLicensesCommand : ICommand<ILicenseActivationParameters>
{
}
