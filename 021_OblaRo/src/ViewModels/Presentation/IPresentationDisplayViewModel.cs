/*
 * Adds no members to IPresentationDisplayViewModelBase; it only gives a distinct type.
 */
namespace OblaRo.ViewModels.Presentation;

public interface IPresentationDisplayViewModel : IPresentationDisplayViewModelBase
{
}
