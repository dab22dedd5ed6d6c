namespace OblaRo.Media;

/// <summary>
/// Loads 3-D model files.
/// </summary>
public interface IModelLoader
{
    IModelScene LoadModel(string path, int sceneIndex = 0, Threading.IExecutionStatus? status = null);

    /// <summary>The model's animations and nodes, read without loading it for drawing.</summary>
    ModelInfo Probe(string path);
}
