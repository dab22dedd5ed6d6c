/*
 * An internal choice among no save, saving after a confirmation, or a direct save.
 */
namespace OblaRo.ViewModels.Designations;

internal enum TuneSaveAction
{
    None,

    ConfirmThenSave,

    Save,
}
