using System.Windows.Controls;
using MvvmCross.Platforms.Wpf.Presenters;
using OblaRo.Views;

namespace OblaRo.Services;

/// <summary>
/// The WPF view presenter, in the form that the MvvmCross setup of the macOS program creates for its root.
/// </summary>
public class MacViewPresenter : ViewPresenter, IMvxWpfViewPresenter
{
    public MacViewPresenter(ContentControl? root, IViewRegistry views)
        : base(root, views)
    {
    }
}
