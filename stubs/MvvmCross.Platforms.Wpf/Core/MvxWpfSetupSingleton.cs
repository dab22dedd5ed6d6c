// Stand-in for MvvmCross' WPF platform (not served here): the one setup of the application, made from
// the setup type the application registered.
using System.Windows.Controls;
using System.Windows.Threading;

namespace MvvmCross.Platforms.Wpf.Core;

public sealed class MvxWpfSetupSingleton
{
	private static readonly object _lock = new();
	private static Type? _setupType;
	private static MvxWpfSetupSingleton? _instance;

	private readonly MvxWpfSetup _setup;
	private bool _initialized;

	private MvxWpfSetupSingleton(MvxWpfSetup setup) => _setup = setup;

	public static MvxWpfSetupSingleton EnsureSingletonAvailable(Dispatcher dispatcher, ContentControl root)
	{
		lock (_lock)
		{
			if (_instance is null)
			{
				var setupType = _setupType
					?? throw new InvalidOperationException("No setup type is registered: the application registers one with MvxApplication.RegisterSetupType.");
				var setup = (MvxWpfSetup)Activator.CreateInstance(setupType)!;
				setup.PlatformInitialize(dispatcher, root);
				_instance = new MvxWpfSetupSingleton(setup);
			}

			return _instance;
		}
	}

	/// <summary>Initializes the setup once.</summary>
	public void EnsureInitialized()
	{
		lock (_lock)
		{
			if (_initialized)
				return;

			_setup.Initialize();
			_initialized = true;
		}
	}

	internal static void RegisterSetupType(Type setupType)
	{
		lock (_lock)
			_setupType = setupType;
	}
}
