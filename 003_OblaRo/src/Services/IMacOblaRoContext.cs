namespace OblaRo.Services;

/// <summary>
/// Singleton that provides access to underlying OblaRo services.
/// </summary>
public interface IMacOblaRoContext : IOblaRoContext
{
	/// <summary>
	/// Provides access to the interop helper
	/// </summary>
	IInteropHelper Interop { get; }
}
