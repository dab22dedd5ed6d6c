/*
 * Names the two tabs of the extension studio; Console is the zero default.
 */
namespace OblaRo.ViewModels.Plugins
{
	public enum ExtensionStudioTab
	{
		Console,
		Output
	}
}
