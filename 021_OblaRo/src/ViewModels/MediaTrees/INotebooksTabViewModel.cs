/*
 * Adds no members to IMediaTabViewModel; it only gives a distinct type.
 */
namespace OblaRo.ViewModels.MediaTrees;

public interface INotebooksTabViewModel : IMediaTabViewModel
{
}
