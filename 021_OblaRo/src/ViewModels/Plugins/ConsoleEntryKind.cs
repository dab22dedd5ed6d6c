/*
 * Names four kinds of console entry: input, result, error and plain console output.
 */
namespace OblaRo.ViewModels.Plugins
{
	public enum ConsoleEntryKind
	{
		Input,
		Result,
		Error,
		Console
	}
}
