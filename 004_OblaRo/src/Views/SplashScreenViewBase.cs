using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
///     Defines a base class for <see cref="SplashScreenView" />.
/// </summary>
public class SplashScreenViewBase : WindowViewBase<ISplashScreenViewModel>;
