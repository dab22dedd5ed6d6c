using System.Numerics;

namespace OblaRo.Media;


/// <summary>
/// Image bytes of a model texture together with the UV set, UV transform
/// and wrap modes used when binding it.
/// </summary>
/// <param name="Encoded">Encoded image bytes (JPEG / PNG / KTX2) or the raw RGBA8 bitmap.</param>
/// <param name="UvSet">Which TEXCOORD_N this texture is bound to.</param>
/// <param name="UvTransform">Combined KHR_texture_transform offset/rotation/scale; identity if absent.</param>
/// <param name="WrapS">GL_TEXTURE_WRAP_S value (glTF sampler default REPEAT).</param>
/// <param name="WrapT">GL_TEXTURE_WRAP_T value (glTF sampler default REPEAT).</param>
public sealed record ModelTextureData(
    byte[] Encoded,
    int UvSet,
    Matrix3x2 UvTransform,
    int WrapS = 0x2901,  // GL_REPEAT
    int WrapT = 0x2901);  // GL_REPEAT

/// <summary>
/// Decoded punctual light read from a model.
/// </summary>
public sealed record ModelLightData(
    int Type,
    Vector3 ColorIntensity,
    Vector3 Position,
    Vector3 Direction,
    float Range,
    float CosInnerCone, // spot only
    float CosOuterCone);
