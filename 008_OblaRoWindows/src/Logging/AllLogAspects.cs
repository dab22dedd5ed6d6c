namespace OblaRo.Logging;

/// <summary>
///   Named groups of <see cref="LogAspect"/>s for the client side's defaults.
/// </summary>
public static class AllLogAspects
{
	/// <summary>
	///   What the client (the user interface) logs when nothing more precise is given.
	/// </summary>
	public const LogAspect Client = LogAspect.UserInterface;
}
