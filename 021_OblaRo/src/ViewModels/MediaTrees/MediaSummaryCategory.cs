/*
 * Lists the categories a media summary can use; None is the zero default.
 */
namespace OblaRo.ViewModels.MediaTrees
{
	public enum MediaSummaryCategory
	{
		None,
		MissingMedia,
		DocumentCountById,
		DesignationCountByHighlighter,
		Deposition,
		DepositionSegment,
		Duration,
		Link
	}
}
