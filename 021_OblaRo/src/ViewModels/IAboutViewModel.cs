/*
 * Adds no members to ISplashScreenViewModelBase; it only gives a distinct type.
 */
namespace OblaRo.ViewModels;

public interface IAboutViewModel : ISplashScreenViewModelBase
{
}
