/*
 * Non-generic base closing DialogViewBase over IPluginFormDialogViewModel for the XAML dialog to
 * derive from.
 */
using OblaRo.ViewModels.Plugins;

namespace OblaRo.Views.Plugins;

public abstract class PluginFormDialogViewBase : DialogViewBase<IPluginFormDialogViewModel>
{
}
