// Stand-in for MvvmCross' WPF platform (not served here): the setup of a WPF application whose app
// is a TApplication; its view models are looked for in the app's assembly.
using System.Reflection;
using MvvmCross.ViewModels;

namespace MvvmCross.Platforms.Wpf.Core;

public abstract class MvxWpfSetup<TApplication> : MvxWpfSetup
	where TApplication : MvxApplication, new()
{
	public override IEnumerable<Assembly> GetViewModelAssemblies() => [typeof(TApplication).Assembly];

	protected override MvxApplication CreateApp() => new TApplication();
}
