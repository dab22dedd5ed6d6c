// Stand-in for MvvmCross' WPF platform (not served here): the setup of a WPF application. Initialize
// publishes the IoC provider (Mvx.IoCProvider), hands the view lookup to InitializeViewLookup,
// creates the presenter for the root, then creates and initializes the app and registers its start.
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MvvmCross.IoC;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.Wpf.Core;

public abstract class MvxWpfSetup
{
	private static readonly string[] ViewPostfixes = ["View", "Control"];

	protected Dispatcher? Dispatcher { get; private set; }

	protected ContentControl? Root { get; private set; }

	public virtual void PlatformInitialize(Dispatcher dispatcher, ContentControl root)
	{
		Dispatcher = dispatcher;
		Root = root;
	}

	/// <summary>The assemblies scanned for view models.</summary>
	public virtual IEnumerable<Assembly> GetViewModelAssemblies() => [GetType().Assembly];

	/// <summary>The assemblies scanned for views.</summary>
	public virtual IEnumerable<Assembly> GetViewAssemblies() => [GetType().Assembly];

	public void Initialize()
	{
		var root = Root ?? throw new InvalidOperationException("PlatformInitialize was not called.");
		var ioc = new MvxSetupIoCProvider(CreateIocProvider());
		ioc.RegisterSingleton<IMvxViewsContainer>(new MvxViewsContainer());
		Mvx.IoCProvider = ioc;

		ioc.RegisterSingleton(InitializeViewLookup(BuildViewLookup()));
		ioc.RegisterSingleton(CreateViewPresenter(root));

		var app = CreateApp();
		ioc.RegisterSingleton(app);
		app.Initialize();
		if (app.AppStart is { } appStart)
			ioc.RegisterSingleton(appStart);
	}

	protected abstract IMvxIoCProvider CreateIocProvider();

	protected abstract IMvxWpfViewPresenter CreateViewPresenter(ContentControl root);

	protected abstract MvxApplication CreateApp();

	/// <summary>Hands the view lookup to the registered views container.</summary>
	protected virtual IMvxViewsContainer InitializeViewLookup(IDictionary<Type, Type> viewModelViewLookup)
	{
		var container = Mvx.IoCProvider!.Resolve<IMvxViewsContainer>();
		container.AddAll(viewModelViewLookup);
		return container;
	}

	/// <summary>
	/// Pairs each view (a framework element of the view assemblies) with its view model: the type of
	/// its ViewModel property when that is a class, else the view model of the view assemblies named
	/// after the view ("XView" or "XControl" with "XViewModel"). The first view found for a view model is kept.
	/// </summary>
	private Dictionary<Type, Type> BuildViewLookup()
	{
		var viewModels = new Dictionary<string, Type>();
		foreach (var type in GetViewModelAssemblies().SelectMany(LoadableTypes))
		{
			if (type is { IsClass: true, IsAbstract: false } && type.Name.EndsWith("ViewModel", StringComparison.Ordinal))
				viewModels.TryAdd(type.Name, type);
		}

		var lookup = new Dictionary<Type, Type>();
		foreach (var view in GetViewAssemblies().SelectMany(LoadableTypes))
		{
			if (view is not { IsClass: true, IsAbstract: false } || !typeof(FrameworkElement).IsAssignableFrom(view))
				continue;

			var property = view.GetProperty("ViewModel", BindingFlags.Public | BindingFlags.Instance);
			var viewModel = property?.PropertyType is { IsClass: true, IsAbstract: false } propertyType && propertyType != typeof(object)
				? propertyType
				: ViewPostfixes.Where(p => view.Name.EndsWith(p, StringComparison.Ordinal))
					.Select(p => viewModels.GetValueOrDefault(view.Name[..^p.Length] + "ViewModel"))
					.FirstOrDefault(t => t is not null);

			if (viewModel is not null)
				lookup.TryAdd(viewModel, view);
		}

		return lookup;
	}

	private static IEnumerable<Type> LoadableTypes(Assembly assembly)
	{
		try
		{
			return assembly.GetTypes();
		}
		catch (ReflectionTypeLoadException e)
		{
			return e.Types.OfType<Type>();
		}
	}
}
