/*
 * Declares nothing beyond IMediaSidebarViewModel; it exists only as its own type.
 */
namespace OblaRo.ViewModels.MediaTrees;

public interface INotebooksSidebarViewModel : IMediaSidebarViewModel
{
}
