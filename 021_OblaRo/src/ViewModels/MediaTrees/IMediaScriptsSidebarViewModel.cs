/*
 * Adds no members to IMediaSidebarViewModel; it only gives a distinct type.
 */
namespace OblaRo.ViewModels.MediaTrees;

public interface IMediaScriptsSidebarViewModel : IMediaSidebarViewModel
{
}
