/*
 * Non-generic base closing DialogViewBase over IPluginInstallDialogViewModel for the XAML dialog
 * to derive from.
 */
using OblaRo.ViewModels.Plugins;

namespace OblaRo.Views.Plugins;

public abstract class PluginInstallDialogViewBase : DialogViewBase<IPluginInstallDialogViewModel>
{
}
