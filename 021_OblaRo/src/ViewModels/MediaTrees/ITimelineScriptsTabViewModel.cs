/*
 * Declares nothing beyond IMediaTabViewModel; it exists only as its own type.
 */
namespace OblaRo.ViewModels.MediaTrees;

public interface ITimelineScriptsTabViewModel : IMediaTabViewModel
{
}
