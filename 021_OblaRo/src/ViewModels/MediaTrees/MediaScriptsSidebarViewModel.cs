/*
 * Provides a sidebar tree of media scripts. Dropping onto the root is disabled, the add button is
 * shown with its own caption, and the Bates number label field is excluded. Adding creates a new
 * script record. When the sidebar shows only a chosen subset of records, the new script is put
 * into the tree explicitly, because the base class ignores inserted root records in that mode.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Threading;
using MediaLabelField = OblaRo.Models.MediaLabelField;
using Task = System.Threading.Tasks.Task;

namespace OblaRo.ViewModels.MediaTrees;

[ServiceRegistration(CreationPolicy.PerDependency,
	typeof(IMediaScriptsSidebarViewModel),
	typeof(MediaScriptsSidebarViewModel))]
public class MediaScriptsSidebarViewModel
	: MediaSidebarViewModelBase<MediaScript>, IMediaScriptsSidebarViewModel
{
	protected override MediaLabelField ExcludedLabelFields => MediaLabelField.BatesNumber;

	public MediaScriptsSidebarViewModel(IMediaTreeContext<MediaScript> context)
		: base(context)
	{
		TreeRoot.IsDropAllowedInRoot = false;
		CanAdd = true;
		AddCaption = "New Media Script...";
	}

	protected override async Task OnAdd()
	{
		var script = await AddRecord("New Media Script", "MS1");
		// If showing all records or auto-loading, no explicit insert happens here. A null result
		// means nothing was added.
		if (script == null || ShowAllRecords || AutoLoad)
			return;

		try
		{
			// The insert runs under a load-operation token, and cancellation of that operation is
			// silently ignored.
			using var token = ViewModelContext.LoadOp.CreateToken();
			await token.Run(
				ReadOnlyArray.AsReadOnlyArrayOf(script),
				(r, s) => TreeItems.TryAddItems(r));
		}
		catch (OperationCanceledException) { }
	}
}
