using OblaRo.Graphics;
using SkiaSharp;
using Silk.NET.OpenGL;

namespace OblaRo.Media;

public sealed partial class SkiaModelScene : Disposable, IModelScene
{
    /// <summary>
    /// Uploads the prefiltered specular environment mips and the 32² diffuse convolution into
    /// cubemap textures.
    /// </summary>
    /// <param name="gl">GL context.</param>
    /// <param name="environment">Precomputed environment data.</param>
    /// <returns>The two cubemap handles.</returns>
    private static unsafe EnvironmentTextures UploadEnvironment(GL gl, PrefilteredEnvironment environment)
    {
        // The data arrives as tightly packed half-float RGBA rows; match the GL unpack state to it
        // regardless of the context's inherited defaults.
        ResetUnpackState(gl);
        var specular = gl.GenTexture();
        gl.BindTexture(TextureTarget.TextureCubeMap, specular);

        int mipLevelCount = environment.Specular.Length;
        for (int mip = 0; mip < mipLevelCount; mip++)
        {
            var size = (uint) environment.LevelSize(mip);
            for (int face = 0; face < 6; face++)
            {
                // Every level must supply all six faces, and each face buffer must hold
                // LevelSize(mip)² RGBA half-float texels.
                fixed (ushort* data = environment.Specular[mip][face])
                    gl.TexImage2D(TextureTarget.TextureCubeMapPositiveX + face,
                        mip, (int) InternalFormat.Rgba16f,
                        size, size, 0, PixelFormat.Rgba,
                        PixelType.HalfFloat, data);
            }
        }

        // Base and max level bound sampling to the uploaded mips; with, say, 6 levels the max is
        // 5, so trilinear filtering never samples an undefined level.
        gl.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureBaseLevel, 0);
        gl.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureMaxLevel, mipLevelCount - 1);
        SetCubemapSampling(gl, GLEnum.LinearMipmapLinear);

        var irradiance = gl.GenTexture();
        gl.BindTexture(TextureTarget.TextureCubeMap, irradiance);

        // Must match the face size the irradiance data was convolved at, or the upload reads out
        // of bounds.
        const uint irradianceSize = 32;
        for (int face = 0; face < 6; face++)
        {
            fixed (ushort* data = environment.Irradiance[face])
                gl.TexImage2D(TextureTarget.TextureCubeMapPositiveX + face,
                    0, (int) InternalFormat.Rgba16f,
                    irradianceSize, irradianceSize, 0, PixelFormat.Rgba,
                    PixelType.HalfFloat, data);
        }

        // The irradiance map has only level 0; limiting the max level keeps the texture
        // mip-complete without generating mips.
        gl.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureMaxLevel, 0);
        SetCubemapSampling(gl, GLEnum.Linear);

        // Unbinds so later cubemap parameter calls cannot alter these textures.
        gl.BindTexture(TextureTarget.TextureCubeMap, 0);
        return new EnvironmentTextures(specular, irradiance);
    }

    /// <summary>
    /// Configures clamp-to-edge cubemap sampling with the given minification filter.
    /// </summary>
    /// <param name="gl">GL context.</param>
    /// <param name="minFilter">Minification filter.</param>
    private static void SetCubemapSampling(GL gl, GLEnum minFilter)
    {
        gl.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureMinFilter, (int) minFilter);
        gl.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureMagFilter, (int) GLEnum.Linear);
        // Clamping on all three axes avoids filtering across cube face seams on implementations
        // without seamless cubemap sampling.
        gl.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapS, (int) GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapT, (int) GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapR, (int) GLEnum.ClampToEdge);
    }

    /// <summary>
    /// Resets the pixel unpack state used by texture/cubemap uploads.
    /// </summary>
    /// <param name="gl">GL context.</param>
    private static void ResetUnpackState(GL gl)
    {
        // Alignment 4 fits both RGBA16F rows (8 bytes per texel) and RGBA8 rows (4 bytes per
        // texel), so any width is tightly packed.
        gl.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
        gl.PixelStore(PixelStoreParameter.UnpackRowLength, 0);
        gl.PixelStore(PixelStoreParameter.UnpackSkipRows, 0);
        gl.PixelStore(PixelStoreParameter.UnpackSkipPixels, 0);
    }

    /// <summary>
    /// Procedural studio environment: a hemispheric gradient, faint floor panels around the
    /// horizon and three soft-box lobes.
    /// </summary>
    /// <param name="direction">View direction.</param>
    /// <returns>HDR environment radiance.</returns>
    private static System.Numerics.Vector3 EnvironmentColor(System.Numerics.Vector3 direction)
    {
        // The direction must be nonzero, or normalising yields NaN throughout the colour.
        System.Numerics.Vector3 v = System.Numerics.Vector3.Normalize(direction);
        float up = v.Y;
        float angle = MathF.Atan2(v.X, v.Z);

        // Hemispheric base: brightening towards the zenith above the horizon, darkening below.
        System.Numerics.Vector3 color = up >= 0f
            ? System.Numerics.Vector3.Lerp(
                new(0.52f, 0.51f, 0.49f), new(0.90f, 0.94f, 1f), MathF.Pow(up, 0.7f))
            : System.Numerics.Vector3.Lerp(
                new(0.52f, 0.51f, 0.49f), new(0.07f, 0.07f, 0.08f), MathF.Pow(-up, 0.55f));

        // Floor panels around the horizon, each with a pseudo-random height and brightness.
        if (up > -0.02f && up < 0.32f)
        {
            // Maps the azimuth from [-π, π] onto 26 equal panels; for example an angle of 0 falls
            // in panel 13.
            float panel = MathF.Floor((angle + MathF.PI) / (MathF.PI * 2f) * 26f);
            // Squaring the hash biases panels towards low heights, so fade ranges from 0.03 up to
            // 0.25.
            float fade = 0.03f + 0.22f * Hash01(panel) * Hash01(panel);
            if (up < fade)
            {
                float glow = 0.8f + 0.45f * Hash01(panel + 57f);
                var gridLine = new System.Numerics.Vector3(0.17f, 0.175f, 0.195f) * glow;
                // Blends over the top 0.02 below each panel's edge, so the panel has a soft rim
                // rather than a hard line.
                float edge = Math.Clamp((fade - up) / 0.02f, 0f, 1f);
                color = System.Numerics.Vector3.Lerp(color, gridLine, edge * edge * (3f - 2f * edge));
            }
        }

        // Key soft box.
        color += new System.Numerics.Vector3(1.35f, 1.33f, 1.26f) *
                 SmoothWindow(WrapAngle(angle - 0.7f), 0.17f) *
                 SmoothWindow(up - 0.30f, 0.42f);

        // Fill soft box.
        color += new System.Numerics.Vector3(1.10f, 1.14f, 1.24f) *
                 SmoothWindow(WrapAngle(angle + 2.35f), 0.12f) *
                 SmoothWindow(up - 0.24f, 0.34f);

        // Overhead soft box, brighter towards one side.
        color += new System.Numerics.Vector3(1.45f, 1.43f, 1.36f) *
                 SmoothWindow(up - 0.88f, 0.30f) *
                 (0.55f + 0.45f * SmoothWindow(WrapAngle(angle - 1.6f), 1.3f));

        // Soft boxes add on top of the base, so results exceed 1 and are HDR radiance.
        return color;
    }

    /// <summary>
    /// Wraps an angle into [-Pi, Pi] for seam-free window distances.
    /// </summary>
    /// <param name="angle">Angle in radians.</param>
    /// <returns>Wrapped angle.</returns>
    private static float WrapAngle(float angle)
    {
        while (angle > MathF.PI) angle -= MathF.PI * 2f;
        while (angle < -MathF.PI) angle += MathF.PI * 2f;
        return angle;
    }

    /// <summary>
    /// Deterministic hash of a floor-panel coordinate.
    /// </summary>
    /// <param name="x">Panel coordinate.</param>
    /// <returns>Value in [0, 1).</returns>
    private static float Hash01(float x)
    {
        // Constant-folded sine hash; the fractional part gives a repeatable value for a given
        // panel index, identical on every call.
        float h = MathF.Sin(x * 12.9898f + 78.233f) * 43758.547f;
        return h - MathF.Floor(h);
    }

    /// <summary>
    /// Smooth window over an angular or linear distance.
    /// </summary>
    /// <param name="x">Signed distance from the window centre.</param>
    /// <param name="halfWidth">Half-width of the window.</param>
    /// <returns>Weight in [0, 1].</returns>
    private static float SmoothWindow(float x, float halfWidth)
    {
        // Divides by halfWidth, so halfWidth must be positive; distances at or beyond it give
        // weight 0.
        float a = 1f - Math.Clamp(MathF.Abs(x) / halfWidth, 0f, 1f);
        // Smoothstep of the remaining fraction, for example a = 0.5 gives 0.5 and a = 1 gives 1.
        return a * a * (3f - 2f * a);
    }

    /// <summary>
    /// Decodes a compressed image with Skia and converts it to tightly packed RGBA8 of the
    /// original dimensions.
    /// </summary>
    /// <param name="encoded">Compressed image bytes.</param>
    /// <returns>RGBA bitmap, or <c>null</c> when decoding fails.</returns>
    private static SKBitmap DecodeRgba(byte[] encoded)
    {
        using var raw = SKBitmap.Decode(encoded);
        if (raw == null)
            return null;

        // Redrawing into an explicit Rgba8888 unpremultiplied bitmap of the same size makes the
        // bytes match the GL_RGBA/UNSIGNED_BYTE upload, whatever colour type Skia decoded to.
        var rgba = new SKBitmap(new SKImageInfo(raw.Width, raw.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        using var dst = rgba.PeekPixels();
        if (dst == null || !raw.ScalePixels(dst, new SKSamplingOptions(SKFilterMode.Linear)))
        {
            rgba.Dispose();
            return null;
        }

        return rgba;
    }

    /// <summary>
    /// Uploads a texture payload to the GPU and records it for teardown disposal.
    /// </summary>
    /// <param name="gl">GL context.</param>
    /// <param name="data">Texture payload.</param>
    /// <param name="decoded">Decoded RGBA bitmaps prepared off-thread, or <c>null</c>.</param>
    /// <param name="uploaded">Already uploaded textures keyed by encoded bytes, <paramref name="srgb"/> and wrap modes.</param>
    /// <param name="srgb">Whether the texture is sRGB-encoded colour data (uploaded as <c>GL_SRGB8_ALPHA8</c>).</param>
    /// <param name="anisotropy">Anisotropic filtering level, or 0 for none.</param>
    /// <returns>OpenGL texture handle.</returns>
    private uint UploadTexture(
        GL gl,
        ModelTextureData data,
        IReadOnlyDictionary<byte[], SKBitmap> decoded,
        Dictionary<TextureKey, uint> uploaded,
        bool srgb = false,
        float anisotropy = 0f)
    {
        // The key includes the sRGB flag and both wrap modes because the same image bytes uploaded
        // as colour versus linear data, or with different wrapping, need separate GL textures.
        var key = new TextureKey(data.Encoded, srgb, data.WrapS, data.WrapT);
        if (uploaded.TryGetValue(key, out var existing))
            return existing;

        // Decodes prepared off-thread are used as-is; only bitmaps decoded here are owned by this
        // call and disposed in the finally block below.
        var preloaded = decoded != null && decoded.TryGetValue(data.Encoded, out var pre) ? pre : null;
        var rgba = preloaded ?? DecodeRgba(data.Encoded);
        if (rgba == null)
        {
            // A failed decode is cached as handle 0, so the same bytes with the same sRGB flag and
            // wrap modes are not decoded again and callers always receive 0 for them.
            uploaded[key] = 0;
            return 0;
        }

        try
        {
            var handle = UploadRgba(gl, data, rgba, srgb, anisotropy);
            // Only real handles are tracked for teardown; 0 from a failed pixel peek is cached but
            // never deleted.
            if (handle != 0)
                _materialTextures.Add(handle);
            return uploaded[key] = handle;
        }
        finally
        {
            // The preloaded bitmap belongs to the caller's dictionary, so disposing it here would
            // break any later upload that reuses it.
            if (preloaded == null)
                rgba.Dispose();
        }
    }

    /// <summary>
    /// Uploads decoded RGBA pixels as a mip-mapped OpenGL texture with the payload's wrap modes.
    /// </summary>
    /// <param name="gl">GL context.</param>
    /// <param name="data">Texture payload providing wrap modes.</param>
    /// <param name="rgba">Decoded RGBA pixels.</param>
    /// <param name="srgb">Whether to upload sRGB-encoded colour data as a linearising <c>GL_SRGB8_ALPHA8</c> texture.</param>
    /// <param name="anisotropy">Anisotropic filtering level, or 0 for none.</param>
    /// <returns>OpenGL texture handle.</returns>
    private static unsafe uint UploadRgba(GL gl, ModelTextureData data, SKBitmap rgba, bool srgb, float anisotropy = 0f)
    {
        using var pixels = rgba.PeekPixels();
        if (pixels == null)
            return 0;

        var handle = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, handle);
        // Repeats ResetUnpackState so 2D uploads do not depend on state left by other code in the
        // shared context.
        gl.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
        gl.PixelStore(PixelStoreParameter.UnpackRowLength, 0);
        gl.PixelStore(PixelStoreParameter.UnpackSkipRows, 0);
        gl.PixelStore(PixelStoreParameter.UnpackSkipPixels, 0);
        gl.TexImage2D(
            TextureTarget.Texture2D,
            0,
            srgb ? InternalFormat.Srgb8Alpha8 : InternalFormat.Rgba8,
            (uint)rgba.Width,
            (uint)rgba.Height,
            0,
            PixelFormat.Rgba,
            PixelType.UnsignedByte,
            (void*)pixels.GetPixels());
        // Mips are generated after level 0 is defined, as the trilinear min filter set next
        // requires a complete chain.
        gl.GenerateMipmap(TextureTarget.Texture2D);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.LinearMipmapLinear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        // Values of 1 or below mean no anisotropy, so the extension parameter is only set when it
        // has an effect.
        if (anisotropy > 1f)
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMaxAnisotropy, anisotropy);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)data.WrapS);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)data.WrapT);
        gl.BindTexture(TextureTarget.Texture2D, 0);
        return handle;
    }

    /// <summary>
    /// Uploads the bounded light uniform arrays.
    /// </summary>
    /// <param name="gl">GL context.</param>
    private unsafe void UploadLights(GL gl)
    {
        // The shader arrays hold at most 4 lights; extra lights beyond the fourth are silently
        // dropped, and the stack buffers below are sized for exactly 4 (4×3 and 4×4 floats).
        var count = Math.Min(_lights.Count, MaxLights);
        gl.Uniform1(_lightCountLocation, count);
        // The count uniform is still written when zero so the shader stops reading stale light
        // data from an earlier frame.
        if (count == 0)
            return;

        var color = stackalloc float[12];
        var posType = stackalloc float[16];
        var dirW = stackalloc float[12];
        var spot = stackalloc float[16];
        for (var index = 0; index < count; index++)
        {
            var light = _lights[index];
            color[index * 3] = light.ColorIntensity.X;
            color[index * 3 + 1] = light.ColorIntensity.Y;
            color[index * 3 + 2] = light.ColorIntensity.Z;
            posType[index * 4] = light.Position.X;
            posType[index * 4 + 1] = light.Position.Y;
            posType[index * 4 + 2] = light.Position.Z;
            posType[index * 4 + 3] = light.Type;
            dirW[index * 3] = light.Direction.X;
            dirW[index * 3 + 1] = light.Direction.Y;
            dirW[index * 3 + 2] = light.Direction.Z;
            spot[index * 4] = light.CosInnerCone;
            spot[index * 4 + 1] = light.CosOuterCone;
            // A non-finite or non-positive range is sent as 0, which the shader receives in place
            // of infinity or negative values.
            spot[index * 4 + 2] = float.IsFinite(light.Range) && light.Range > 0 ? light.Range : 0f;
            // Padding so each light fills a whole vec4.
            spot[index * 4 + 3] = 0;
        }

        gl.Uniform3(_lightColorLocation, (uint)count, color);
        gl.Uniform4(_lightPosTypeLocation, (uint)count, posType);
        gl.Uniform3(_lightDirWLocation, (uint)count, dirW);
        gl.Uniform4(_lightSpotLocation, (uint)count, spot);
    }

    /// <summary>
    /// Returns the GLSL version preamble for desktop OpenGL or OpenGL ES.
    /// </summary>
    /// <param name="gles">Whether to emit ES 3.00 syntax.</param>
    /// <returns>GLSL version preamble.</returns>
    internal static string ShaderPreamble(bool gles)
        => gles
            ? "#version 300 es\nprecision highp float;\nprecision highp int;\nprecision highp sampler2D;\nprecision highp samplerCube;\nprecision highp sampler2DShadow;\n"
            : "#version 330 core\n";
}
