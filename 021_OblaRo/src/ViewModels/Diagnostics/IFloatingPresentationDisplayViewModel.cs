/*
 * An empty extension of IPresentationDisplayViewModelBase, imported from the Presentation
 * namespace.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.ViewModels.Diagnostics;

public interface IFloatingPresentationDisplayViewModel : IPresentationDisplayViewModelBase
{
}
