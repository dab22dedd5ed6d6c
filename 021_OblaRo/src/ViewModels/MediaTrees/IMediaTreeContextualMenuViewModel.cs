/*
 * Declares the context menu model for a media tree: the tree it targets, an async action that adds
 * the selection to a notebook, the report and export extension items, and flags that say which
 * options apply.
 */
namespace OblaRo.ViewModels.MediaTrees
{
	public interface IMediaTreeContextualMenuViewModel : IContextualMenuViewModel
	{
		Task AddSelectedToNotebook(Notebook notebook);
		bool HasExtensionsFeature { get; }
		IReadOnlyList<PluginReportMenuItem> ReportExtensions { get; }
		IReadOnlyList<PluginReportMenuItem> ExportExtensions { get; }
		IMediaTreeViewModel Target { get; }
		bool HasMediaScriptOptions { get; }
		bool HasScriptOptions { get; }
		bool HasDesignationScriptOptions { get; }
		bool HasDesignationSceneOptions { get; }
		bool HasAVSegmentOptions { get; }
		bool CanCleanupDocuments { get; }
		/// <summary>
		/// Unlike the other flags, this one can also be set through the menu.
		/// </summary>
		bool CanAutoAdvance { get; set; }
	}
}
