/*
 * Resolves the WPF window or view behind a view model's platform view, using the view itself when
 * it is already a Window.
 */
using System.Windows;
using OblaRo.ViewModels;
using OblaRo.Views;

namespace OblaRo.Extensions;

public static class ViewModelExtensions
{
    public static Window FindWindow(this IViewModel viewModel)
    {
        var o = viewModel.PlatformView as DependencyObject;
        return o as Window ?? WindowHelper.FindWindow(o);
    }

    public static IWpfView GetView(this IViewModel vm) => vm.PlatformView as IWpfView;
}
