namespace OblaRo.ViewModels;

/// <summary>
/// A view model created for one open case.
/// </summary>
public interface ICaseScopedViewModel : IViewModel
{
}
