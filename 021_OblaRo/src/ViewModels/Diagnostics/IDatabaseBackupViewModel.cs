/*
 * Adds no members to IDatabaseToolViewModel; it only gives a distinct type.
 */
namespace OblaRo.ViewModels.Diagnostics;

public interface IDatabaseBackupViewModel : IDatabaseToolViewModel
{
}
