/*
 * Gives the GPU primitive record the ids of its two KHR_materials_specular textures and a skinned
 * flag. Each is an init-only property over a private field, so it is set only when the record is
 * made.
 */
namespace OblaRo.Media;

public sealed partial class SkiaModelScene: Disposable, IModelScene
{
  private readonly partial record struct GpuPrimitive
  {
    private readonly uint _specularTextureId;
    private readonly uint _specularColorTextureId;
    private readonly bool _skinned;

    /// <summary>KHR_materials_specular specularTexture, or 0.</summary>
    public uint SpecularTextureId
    {
      get => _specularTextureId;
      init => _specularTextureId = value;
    }

    /// <summary>KHR_materials_specular specularColorTexture, or 0.</summary>
    public uint SpecularColorTextureId
    {
      get => _specularColorTextureId;
      init => _specularColorTextureId = value;
    }

    /// <summary>
    /// Set only in the record's initializer, and false when no initializer sets it.
    /// </summary>
    public bool Skinned
    {
      get => _skinned;
      init => _skinned = value;
    }
  }
}
