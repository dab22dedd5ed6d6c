/*
 * An empty extension of ISplashScreenViewModelBase that serves as a separate type.
 */
namespace OblaRo.ViewModels;

public interface ISplashScreenViewModel : ISplashScreenViewModelBase
{
}
