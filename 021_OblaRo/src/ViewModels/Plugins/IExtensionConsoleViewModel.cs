/*
 * Declares an interactive console with async evaluation of its input, history navigation, output
 * clearing, session reset and completions.
 */
namespace OblaRo.ViewModels.Plugins
{
	public interface IExtensionConsoleViewModel : IViewModel
	{
		string Input { get; set; }
		Task Evaluate();
		void ClearOutput();
		void ResetSession();
		void HistoryPrevious();
		void HistoryNext();
		PluginCompletions GetCompletions(string textBeforeCaret);
	}
}
