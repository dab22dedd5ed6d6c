// Stand-in for MvvmCross' WPF platform (not served here): the WPF application that registers its setup type.
using MvvmCross.Platforms.Wpf.Core;

namespace MvvmCross.Platforms.Wpf.Views;

public abstract class MvxApplication<TMvxWpfSetup, TApplication> : MvxApplication
	where TMvxWpfSetup : MvxWpfSetup<TApplication>, new()
	where TApplication : MvvmCross.ViewModels.MvxApplication, new()
{
	protected MvxApplication() => RegisterSetupType<TMvxWpfSetup>();
}
