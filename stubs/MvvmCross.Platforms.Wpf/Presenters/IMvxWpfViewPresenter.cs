// Stand-in for MvvmCross' WPF platform (not served here): the presenter a WPF setup creates for its
// root content control. The setup registers it in the IoC provider; OblaRo calls no member of it.
namespace MvvmCross.Platforms.Wpf.Presenters;

public interface IMvxWpfViewPresenter
{
}
