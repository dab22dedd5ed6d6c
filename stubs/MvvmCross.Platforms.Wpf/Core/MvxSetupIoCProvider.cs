// Stand-in for MvvmCross' WPF platform (not served here): the IoC provider the setup publishes: the
// objects the setup registers itself (views container, presenter, app, app start), then the
// provider the setup created.
using MvvmCross.IoC;

namespace MvvmCross.Platforms.Wpf.Core;

internal sealed class MvxSetupIoCProvider : IMvxIoCProvider
{
	private readonly IMvxIoCProvider _inner;
	private readonly Dictionary<Type, object> _singletons = [];

	public MvxSetupIoCProvider(IMvxIoCProvider inner) => _inner = inner;

	public void RegisterSingleton<T>(T instance)
		where T : class
	{
		lock (_singletons)
			_singletons[typeof(T)] = instance;
	}

	public T Resolve<T>()
		where T : class
	{
		lock (_singletons)
		{
			if (_singletons.TryGetValue(typeof(T), out var instance))
				return (T)instance;
		}

		return _inner.Resolve<T>();
	}
}
