/*
 * Adds no members to IViewModel; it only gives a distinct type.
 */
namespace OblaRo.ViewModels;

public interface IMenuViewModel : IViewModel
{
}
