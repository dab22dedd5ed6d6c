/*
 * A member-free IMediaSidebarViewModel, distinct from the other sidebars only by type.
 */
namespace OblaRo.ViewModels.MediaTrees;

public interface ITimelineScriptsSidebarViewModel : IMediaSidebarViewModel
{
}
