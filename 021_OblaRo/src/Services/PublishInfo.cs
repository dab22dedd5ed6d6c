/*
 * Pairs a content-type tag with a user-facing caption describing what would be presented. Fixed
 * cases are shared instances created once, while Native and MediaBarRecord build a new instance
 * per call with the file name or record id in the caption. Because of that, only the fixed cases
 * can be compared by reference; the others need ContentType. Instances never change after
 * construction.
 */
using OblaRo.Models;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Services;

public class PublishInfo
{
	/// <summary>
	/// Private, so instances come only from the static members below.
	/// </summary>
	PublishInfo(PublishContentType type, string caption)
	{
		this.ContentType = type;
		this.Caption = caption;
	}

	public static PublishInfo ViewerPaneContent { get; } = new(PublishContentType.ViewerPaneContent, "Present the active pane from the Viewer");
	public static PublishInfo ViewerContent { get; } = new(PublishContentType.ViewerContent, "Present what's in the Viewer");
	public static PublishInfo ViewerContentAsLink { get; } = new(PublishContentType.ViewerContentAsLink, "Present what's in the Viewer as linked media");
	public static PublishInfo TranscriptSelectionAsVideo { get; } = new(PublishContentType.TranscriptSelectionAsVideo, "Present the selected transcript lines as video");
	public static PublishInfo Native(String filename) => new(PublishContentType.NativeFile, $"Open '{filename}' in its default app");
	/// <summary>
	/// For a record whose MediaId is X in the Notebooks sidebar, the caption reads "Present 'X'
	/// from the Notebooks sidebar".
	/// </summary>
	public static PublishInfo MediaBarRecord(IMediaRecord record, IMediaTreeViewModel tree) => new(PublishContentType.MediaBarRecord, $"Present '{record.MediaId}' from {GetTreeCaption(tree)}");
	public static PublishInfo None { get; } = new(PublishContentType.None, "Nothing found to present");

	public String Caption { get; }
	public PublishContentType ContentType { get; }


	/// <summary>
	/// The first matching arm wins when a view model implements several interfaces; unmatched types
	/// give an empty string, so the caption ends in "from ".
	/// </summary>
	static String GetTreeCaption(IMediaTreeViewModel vm)
		=> vm switch
			{
				IDocumentsTabViewModel => "the Documents tab in the Media Bar",
				IAudiovisualsTabViewModel => "the Audiovisuals tab in the Media Bar",
				ITranscriptsTabViewModel => "the Transcripts tab in the Media Bar",
				IDesignationsTabViewModel => "the Designations tab in the Media Bar",
				IMediaScriptsTabViewModel => "the Media Scripts tab in the Media Bar",
				ITimelineScriptsTabViewModel => "the Timelines tab in the Media Bar",
				INotebooksTabViewModel => "the Notebooks tab in the Media Bar",
				IDesignationsSidebarViewModel => "the Designations sidebar",
				IMediaScriptsSidebarViewModel => "the Media Scripts sidebar",
				ITimelineScriptsSidebarViewModel => "the Timelines sidebar",
				INotebooksSidebarViewModel => "the Notebooks sidebar",
				_ => String.Empty
			};
}
