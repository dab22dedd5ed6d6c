/*
 * An empty extension of IMediaTabViewModel that serves as a separate type.
 */
namespace OblaRo.ViewModels.MediaTrees;

public interface IModelsTabViewModel : IMediaTabViewModel
{
}
