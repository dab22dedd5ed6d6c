using OblaRo.IO;
using OblaRo.Services;

namespace OblaRo.Plugins
{
	/// <summary>
	/// Where a plugin's <c>output:write</c> may save: the case's reports folder for reports,
	/// its exports folder for exports.
	/// </summary>
	[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IPluginOutputFolders) })]
	public class PluginOutputFolders : IPluginOutputFolders
	{
		// The case is held only for the length of each call; no folder is cached across cases.
		private readonly ICaseProvider _caseProvider;
		private readonly IPaths _paths;

		public PluginOutputFolders(ICaseProvider caseProvider, IPaths paths)
		{
			_caseProvider = caseProvider;
			_paths = paths;
		}

		/// <inheritdoc />
		/// <remarks>No open case → the plugin exports folder.</remarks>
		public string GetFolder(ExtensionKind kind)
		{
			// Without an open case every kind, reports included, gets the app-wide plugin exports
			// folder.
			if (!_caseProvider.TryHold(out ICaseContext? caseContext)) return _paths.PluginExportsFolder;
			using (caseContext)
				return kind == ExtensionKind.Export ? caseContext.CasePaths.ExportsFolder : caseContext.CasePaths.ReportsFolder;
		}
	}
}
