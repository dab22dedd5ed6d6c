using System.Numerics;

namespace OblaRo.Media;

/// <summary>
/// Per-primitive geometry and PBR material data extracted from a model source file.
/// </summary>
/// <param name="Positions">Per-vertex position vectors.</param>
/// <param name="Normals">Per-vertex normal vectors; may be <see langword="null"/> when not provided.</param>
/// <param name="TexCoords">Primary texture coordinates (TEXCOORD_0); may be <see langword="null"/>.</param>
/// <param name="TexCoords1">Secondary texture coordinates (TEXCOORD_1); may be <see langword="null"/>.</param>
/// <param name="Indices">Index buffer; may be <see langword="null"/> when geometry is non-indexed.</param>
/// <param name="BaseColorFactor">Linear RGBA multiplier applied to the base-color texture.</param>
/// <param name="BaseColorTexture">Base-color (albedo) texture, or <see langword="null"/>.</param>
/// <param name="DoubleSided">Whether the material is rendered with back-face culling disabled.</param>
/// <param name="AlphaMode">Transparency mode; defaults to <see cref="ModelAlphaMode.Opaque"/>.</param>
/// <param name="AlphaCutoff">Alpha threshold for <see cref="ModelAlphaMode.Mask"/> mode (default 0.5).</param>
/// <param name="Metallic">Metalness factor.</param>
/// <param name="Roughness">Roughness factor (default 0.9).</param>
/// <param name="MetallicRoughnessTexture">Metallic-roughness texture, or <see langword="null"/>.</param>
/// <param name="EmissiveFactor">Emission color.</param>
/// <param name="EmissiveTexture">Emission map; may be <see langword="null"/>.</param>
/// <param name="Colors">Per-vertex colors; may be <see langword="null"/>.</param>
/// <param name="Clearcoat">Clearcoat intensity; zero disables the effect.</param>
/// <param name="ClearcoatRoughness">Roughness of the clearcoat layer.</param>
/// <param name="ClearcoatTexture">Clearcoat texture, or <see langword="null"/>.</param>
/// <param name="Additive">Whether the primitive is rendered additively.</param>
/// <param name="OcclusionInMr">When <see langword="true"/>, occlusion is stored in <paramref name="MetallicRoughnessTexture"/>.</param>
/// <param name="NormalTexture">Tangent-space normal map, or <see langword="null"/>.</param>
/// <param name="NormalScale">Normal map intensity multiplier.</param>
/// <param name="SpecularF0">Base specular reflectance at normal incidence; may be <see langword="null"/>.</param>
/// <param name="Transmission">Transmission factor controlling translucency.</param>
/// <param name="Ior">Index of refraction (default 1.5).</param>
/// <param name="GlassAlphaTexture">Whether the texture alpha channel is used for glass.</param>
/// <param name="SpecularGlossinessTexture">Specular-glossiness texture, or <see langword="null"/>.</param>
/// <param name="SgGlossiness">Glossiness factor for the specular/glossiness workflow.</param>
/// <param name="Joints">Per-vertex skeletal joint indices; may be <see langword="null"/>.</param>
/// <param name="Weights">Per-vertex skeletal weights; may be <see langword="null"/>.</param>
/// <param name="TransmissionTexture">Transmission texture; may be <see langword="null"/>.</param>
/// <param name="TexCoords2">Third texture coordinate set (TEXCOORD_2); may be <see langword="null"/>.</param>
/// <param name="TexCoords3">Fourth texture coordinate set (TEXCOORD_3); may be <see langword="null"/>.</param>
/// <param name="SpecularFactor">Specular factor (default 1.0).</param>
/// <param name="SpecularColorFactor">Specular color tint; may be <see langword="null"/>.</param>
/// <param name="SpecularTexture">Specular texture; may be <see langword="null"/>.</param>
/// <param name="SpecularColorTexture">Specular color texture; may be <see langword="null"/>.</param>
/// <param name="IsGlossy">When <see langword="true"/>, the primitive uses the specular/glossiness material model.</param>
/// <param name="Thickness">Volume thickness; may be <see langword="null"/>.</param>
public sealed record ModelPrimitiveData (
    Vector3[] Positions,
    Vector3[] Normals,
    Vector2[] TexCoords,
    Vector2[] TexCoords1,
    uint[] Indices,
    Vector4 BaseColorFactor,
    ModelTextureData BaseColorTexture,
    bool DoubleSided,
    ModelAlphaMode AlphaMode = ModelAlphaMode.Opaque,
    float AlphaCutoff = 0.5f,
    float Metallic = 0f,
    float Roughness = .9f,
    ModelTextureData MetallicRoughnessTexture = null,
    Vector3 EmissiveFactor = new (),
    ModelTextureData EmissiveTexture = null,
    Vector4[] Colors = null,
    float Clearcoat = 0f,
    float ClearcoatRoughness = 0f,
    ModelTextureData ClearcoatTexture = null,
    bool Additive = false,
    bool OcclusionInMr = false,
    ModelTextureData NormalTexture = null,
    float NormalScale = 1f,
    Vector3? SpecularF0 = null,
    float Transmission = 0f,
    float Ior = 1.5f,
    bool GlassAlphaTexture = false,
    ModelTextureData SpecularGlossinessTexture = null,
    float SgGlossiness = 1f,
    Vector4[] Joints = null,
    Vector4[] Weights = null,
    ModelTextureData TransmissionTexture = null,
    Vector2[] TexCoords2 = null,
    Vector2[] TexCoords3 = null,
    float SpecularFactor = 1f,
    Vector3? SpecularColorFactor = null,
    ModelTextureData SpecularTexture = null,
    ModelTextureData SpecularColorTexture = null,
    bool IsGlossy = false,
    float? Thickness = null);
