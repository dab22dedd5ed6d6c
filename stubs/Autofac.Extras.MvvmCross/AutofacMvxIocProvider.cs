// Stand-in for Autofac.Extras.MvvmCross (not served here): resolves MvvmCross' services from an
// Autofac container.
using MvvmCross.IoC;

namespace Autofac.Extras.MvvmCross;

public class AutofacMvxIocProvider : IMvxIoCProvider
{
	private readonly IContainer _container;

	public AutofacMvxIocProvider(IContainer container) => _container = container ?? throw new ArgumentNullException(nameof(container));

	public T Resolve<T>()
		where T : class => _container.Resolve<T>();
}
