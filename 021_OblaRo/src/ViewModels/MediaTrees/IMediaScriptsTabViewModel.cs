/*
 * A member-free IMediaTabViewModel, distinct from the other tabs only by type.
 */
namespace OblaRo.ViewModels.MediaTrees;

public interface IMediaScriptsTabViewModel : IMediaTabViewModel
{
}
