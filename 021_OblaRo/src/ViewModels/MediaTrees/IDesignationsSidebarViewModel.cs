/*
 * An empty extension of IMediaSidebarViewModel that serves as a separate type.
 */
namespace OblaRo.ViewModels.MediaTrees;

public interface IDesignationsSidebarViewModel : IMediaSidebarViewModel
{
}
