/*
 * Declares the extension composer: a script, the installed plugins with one selected, samples, and
 * actions to create, open, load, save, run, import, export and delete plugins, manage libraries
 * and clear output.
 */
namespace OblaRo.ViewModels.Plugins
{
	public interface IExtensionComposerViewModel : IViewModel
	{
		/// <summary>
		/// Raised when a run begins.
		/// </summary>
		event EventHandler RunStarted;
		string Script { get; set; }
		void RefreshInstalledPlugins();
		ObservableList<InstalledPlugin> InstalledPlugins { get; }
		InstalledPlugin SelectedPlugin { get; set; }
		void Open(InstalledPlugin plugin);
		void OpenExtensionsFolder();
		void ImportPackage();
		/// <summary>
		/// Only the text before the caret is passed in to compute completions.
		/// </summary>
		PluginCompletions GetCompletions(string textBeforeCaret);
		void NewPlugin();
		void LoadSelected();
		IReadOnlyList<PluginSample> Samples { get; }
		void LoadSample(PluginSample sample);
		void Save();
		void Run();
		void ExportSelected();
		void DeleteSelected();
		void AddLibrary();
		void RemoveLibrary(ExtensionLibraryItem library);
		void RefreshLibraries();
		void ClearOutput();
	}
}
