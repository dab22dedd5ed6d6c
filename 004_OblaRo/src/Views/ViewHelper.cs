using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// What every kind of view does alike: its view model is its data context, and the view model is
/// told when the view attaches, shows, hides and detaches.
/// </summary>
public static class ViewHelper
{
    public static TViewModel? GetViewModel<TViewModel>(IHasViewModel<TViewModel> view)
        where TViewModel : class, IViewModel
        => view.DataContext as TViewModel;

    public static void SetViewModel(IViewModel? viewModel, IHasViewModel view)
        => view.DataContext = viewModel;

    public static void BindViewModel(IViewModel viewModel, IWpfView view)
    {
        viewModel.ViewAttached(view);

        // A view model that arrives while the view is already loaded shows at once.
        if (view.IsViewLoaded)
            ShowViewModel(viewModel);
    }

    public static void UnbindViewModel(IViewModel viewModel, IWpfView view)
        => viewModel.ViewDetached(view);

    public static void BindLoadedView(IWpfView view)
    {
        if (view.DataContext is IViewModel viewModel && viewModel.PlatformView == view)
            ShowViewModel(viewModel);
    }

    public static void UnbindLoadedView(IWpfView view)
    {
        if (view.DataContext is IViewModel viewModel && viewModel.PlatformView == view && viewModel.IsShown)
        {
            viewModel.ViewDisappearing();
            viewModel.ViewDisappeared();
        }
    }

    public static string ToString(IView view)
        => $"{view.GetType().Name} ({view.ViewModel?.GetType().Name ?? "no view model"})";

    private static void ShowViewModel(IViewModel viewModel)
    {
        if (viewModel.IsShown)
            return;

        viewModel.ViewAppearing();
        viewModel.ViewAppeared();
    }
}
