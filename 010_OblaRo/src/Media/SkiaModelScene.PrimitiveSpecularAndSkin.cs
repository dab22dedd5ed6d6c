namespace OblaRo.Media;

public sealed partial class SkiaModelScene: Disposable, IModelScene
{
  private readonly partial record struct GpuPrimitive
  {
    private readonly uint _specularTextureId;
    private readonly uint aff;
    private readonly bool afg;

    /// <summary>KHR_materials_specular specularTexture, or 0.</summary>
    public uint SpecularTextureId
    {
      get => _specularTextureId;
      init => _specularTextureId = value;
    }

    /// <summary>KHR_materials_specular specularColorTexture, or 0.</summary>
    public uint SpecularColorTextureId
    {
      get => aff;
      init => aff = value;
    }

    public bool Skinned
    {
      get => afg;
      init => afg = value;
    }
  }
}
