namespace OblaRo.Models;

/// <summary>
/// A 3D model file registered in the case.
/// </summary>
public interface IModelRecord : IL1MediaWithFile
{
}
