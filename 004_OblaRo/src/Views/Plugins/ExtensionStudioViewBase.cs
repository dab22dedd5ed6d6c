/*
 * Non-generic base closing WindowViewBase over IExtensionStudioViewModel, presented with Modal set
 * to false.
 */
using OblaRo.ViewModels.Plugins;

namespace OblaRo.Views.Plugins;

[WindowPresentation(Modal = false)]
public abstract class ExtensionStudioViewBase : WindowViewBase<IExtensionStudioViewModel>
{
}
