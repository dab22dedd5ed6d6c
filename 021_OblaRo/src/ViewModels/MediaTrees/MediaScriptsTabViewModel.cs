/*
 * Defines the Media Scripts tab. Its local filters select media scripts or one kind of script
 * item: pages, annotations, AV segments, AV clips or designations. The two "Linked" options pass
 * an extra true flag to the same page and annotation filters. Adding a script only creates the
 * record, and unlike the sidebar it does not insert it into the tree itself. The tab hands out the
 * media scripts sidebar command and a fixed import parameter for the media scripts format.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO.Import;
using OblaRo.Media;
using OblaRo.Settings;
using MediaLabelField = OblaRo.Models.MediaLabelField;

namespace OblaRo.ViewModels.MediaTrees;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IMediaScriptsTabViewModel))]
public class MediaScriptsTabViewModel
	: MediaTabViewModelBase<MediaScript, IMediaScriptsSidebarViewModel>,
	  IMediaScriptsTabViewModel
{
	protected override MediaLabelField ExcludedLabelFields => MediaLabelField.BatesNumber;

	/// <summary>
	/// The import parameter is created once per instance, and its format is always MediaScripts.
	/// </summary>
	public ImportCommandParameter ImportMediaScriptsCommandParameter { get; } = new()
	{
		Format = ImportFormat.MediaScripts
	};

	public MediaScriptsTabViewModel(IMediaTreeContext<MediaScript> context)
		: base(context)
	{
		LocalFilters.AddRange(
		[
			Option.Create("Media Scripts", new RecordSearchFilter(MediaType.MediaScript)),
			Option.Create("Pages", new RecordSearchFilter(MediaType.Page, MediaType.ScriptItem)),
			Option.Create("Annotations", new RecordSearchFilter(MediaType.Annotation, MediaType.ScriptItem)),
			Option.Create("AV Segments", new RecordSearchFilter(MediaType.AVSegment, MediaType.ScriptItem)),
			Option.Create("AV Clips", new RecordSearchFilter(MediaType.AVClip, MediaType.ScriptItem)),
			Option.Create("Designations", new RecordSearchFilter(MediaType.Designation, MediaType.ScriptItem)),
			Option.Create("Linked Pages", new RecordSearchFilter(MediaType.Page, MediaType.ScriptItem, true)),
			Option.Create("Linked Annotations", new RecordSearchFilter(MediaType.Annotation, MediaType.ScriptItem, true))
		]);
	}

	protected override Task OnAdd()
		=> AddRecord("New Media Script", "MS1");

	protected override ICommand<IShowMediaSidebarViewCommandParameter> GetSidebarCommand()
		=> Commands.ShowMediaScriptsSidebar;
}
