/*
 * Builds, draws and frees the ground-shadow GPU targets, and releases every GPU object the scene
 * owns. EnsureGroundTargets makes a square depth texture with a depth-only framebuffer, plus two
 * RGBA textures that share one colour framebuffer. RenderGroundChain sets _groundFloorY,
 * _groundCentre, _groundHalfExtent and _groundViewProjection, renders depth into those targets,
 * then ping-pongs three passes so the result ends in texture A. DrawGroundQuad reads those fields
 * and texture A, so it must come after the chain. Dispose routes ReleaseGpuResources through the
 * context's dispatcher, which retires Skia-backed targets and deletes raw GL names directly.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using OblaRo.Graphics;
using OblaRo.Graphics.Rendering;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;
using Silk.NET.OpenGL;

namespace OblaRo.Media;

public sealed partial class SkiaModelScene : Disposable, IModelScene
{
    /// <summary>
    /// Read through the device on every access rather than cached in a field.
    /// </summary>
    private GL GL => _glDevice.GlContext.GL;
    private GRContext GrContext => _glDevice.GrContext;

    /// <summary>
    /// Dispose sends the whole GPU release through this dispatcher, not the calling thread.
    /// </summary>
    private IDispatcher Dispatcher => _glDevice.GlContext.Dispatcher;

    /// <summary>
    /// Pairs two GL texture names; GL never hands out name 0, so a zero Specular marks an unloaded
    /// pair, and IsEmpty checks only Specular.
    /// </summary>
    private readonly record struct EnvironmentTextures
    {
        public uint Specular { get; init; }
        public uint Irradiance { get; init; }
        public bool IsEmpty => Specular == 0;

        public EnvironmentTextures(uint Specular, uint Irradiance)
        {
            this.Specular = Specular;
            this.Irradiance = Irradiance;
        }

        public void Deconstruct(out uint Specular, out uint Irradiance)
        {
            Specular = this.Specular;
            Irradiance = this.Irradiance;
        }
    }

    /// <summary>
    /// Static, so the cache is shared by every scene instance; keys compare ordinally, so case
    /// matters.
    /// </summary>
    private static readonly Dictionary<string, EnvironmentTextures> s_customEnvironmentMaps = new(StringComparer.Ordinal);
    /// <summary>
    /// Sized to the count of ModelEnvironment values, with one slot per value, all empty at start.
    /// </summary>
    private static readonly EnvironmentTextures[] s_environmentMaps = new EnvironmentTextures[Enum.GetValues<ModelEnvironment>().Length];

    internal static readonly string[] ShaderSamplerTypes = { "sampler2D", "samplerCube", "sampler2DShadow" };

    /// <summary>
    /// Does nothing when the targets already exist at this size; otherwise it frees everything and
    /// rebuilds all five objects, or throws with nothing left allocated.
    /// </summary>
    private unsafe void EnsureGroundTargets(GL gl, int size)
    {
        // Makes a size×size RGBA8 texture with no initial data, linear filtering and clamped
        // edges, and leaves unit binding at 0.
        uint NewTexture(GL gl, int size)
        {
            uint texture = gl.GenTexture();
            gl.BindTexture(GLEnum.Texture2D, texture);
            gl.TexImage2D(GLEnum.Texture2D, 0, (int)InternalFormat.Rgba8, (uint)size, (uint)size, 0,
                GLEnum.Rgba, GLEnum.UnsignedByte, null);
            gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureMinFilter, (int)GLEnum.Linear);
            gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureMagFilter, (int)GLEnum.Linear);
            gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureWrapS, (int)GLEnum.ClampToEdge);
            gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureWrapT, (int)GLEnum.ClampToEdge);
            gl.BindTexture(GLEnum.Texture2D, 0);
            return texture;
        }

        // Only the colour framebuffer and the size are checked, since every object is made in one
        // go.
        if (_groundFramebuffer != 0 && _groundSize == size)
        {
            return;
        }
        // Freeing first keeps a resize from leaking the old names, and it also invalidates
        // _groundCache.
        DeleteGroundTargets(gl);
        // Puts unpack state back to GL defaults before the TexImage2D calls.
        gl.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
        gl.PixelStore(PixelStoreParameter.UnpackRowLength, 0);

        _groundDepthTexture = gl.GenTexture();
        gl.BindTexture(GLEnum.Texture2D, _groundDepthTexture);
        gl.TexImage2D(GLEnum.Texture2D, 0, (int)InternalFormat.DepthComponent24, (uint)size, (uint)size, 0,
            GLEnum.DepthComponent, GLEnum.UnsignedInt, null);
        // Nearest filtering keeps each depth texel exact instead of blending depths across
        // neighbours.
        gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureMinFilter, (int)GLEnum.Nearest);
        gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureMagFilter, (int)GLEnum.Nearest);
        gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureWrapS, (int)GLEnum.ClampToEdge);
        gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureWrapT, (int)GLEnum.ClampToEdge);
        // No hardware comparison: the chain's first pass samples the raw depth.
        gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureCompareMode, (int)GLEnum.None);
        gl.BindTexture(GLEnum.Texture2D, 0);

        _groundDepthFramebuffer = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _groundDepthFramebuffer);
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment,
            TextureTarget.Texture2D, _groundDepthTexture, 0);
        // A framebuffer with only a depth attachment needs draw and read buffers of None to be
        // complete on some GL versions.
        GLEnum none = GLEnum.None;
        gl.DrawBuffers(1, &none);
        gl.ReadBuffer(GLEnum.None);
        // The status is only checked after both framebuffers exist, so one failure path can free
        // both.
        var depthStatus = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);

        _groundTextureA = NewTexture(gl, size);
        _groundTextureB = NewTexture(gl, size);
        _groundFramebuffer = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _groundFramebuffer);
        // Only texture A is attached here; each blur pass reattaches its own output.
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, _groundTextureA, 0);
        var colourStatus = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        // On failure _groundSize stays 0 and all names are zeroed, so the next call starts a full
        // rebuild.
        if (depthStatus != GLEnum.FramebufferComplete || colourStatus != GLEnum.FramebufferComplete)
        {
            DeleteGroundTargets(gl);
            throw new InvalidOperationException(
                $"OpenGL ground-shadow framebuffers are incomplete: {depthStatus} / {colourStatus}");
        }
        // Set last, so the size is only stored once both framebuffers are complete.
        _groundSize = size;
    }

    /// <summary>
    /// Skips names that are 0, then zeroes every field and the size. It invalidates _groundCache on
    /// each call, even when nothing was allocated.
    /// </summary>
    private void DeleteGroundTargets(GL gl)
    {
        foreach (uint framebuffer in new[] { _groundDepthFramebuffer, _groundFramebuffer })
        {
            if (framebuffer != 0)
            {
                gl.DeleteFramebuffer(framebuffer);
            }
        }
        foreach (uint texture in new[] { _groundDepthTexture, _groundTextureA, _groundTextureB })
        {
            if (texture != 0)
            {
                gl.DeleteTexture(texture);
            }
        }
        _groundDepthFramebuffer = _groundFramebuffer = 0;
        _groundDepthTexture = _groundTextureA = _groundTextureB = 0;
        _groundSize = 0;
        _groundCache.Invalidate();
    }

    /// Render every opaque draw into the ground light's depth, on one orthographic fit of the
    /// *whole* scene's floor, then blur that coverage in three passes.
    private void RenderGroundChain(GL gl, int size, Matrix4x4[] worlds, ModelBounds bounds,
        Action<int, Matrix4x4?, bool> drawDepthOnly, bool[]? hiddenDraws = null)
    {
        // Relies on the caller having bound _groundFramebuffer, _groundProgram, the fullscreen VAO
        // and unit 0. It retargets colour 0 to output, samples input and draws three vertices.
        void Pass(int mode, uint input, uint output, float stepX, float stepY)
        {
            gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                TextureTarget.Texture2D, output, 0);
            gl.BindTexture(GLEnum.Texture2D, input);
            gl.Uniform1(_groundModeLocation, mode);
            gl.Uniform2(_groundStepLocation, stepX, stepY);
            gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        }

        // Starts at +∞ and takes the minimum of the lowest world Y over each opaque draw that is
        // not hidden.
        float floorY = float.PositiveInfinity;
        for (int draw = 0; draw < _draws.Count; draw++)
        {
            // Draws listed in _blendDraws or _additiveDraws are skipped; each check is a linear
            // search of those arrays.
            if (Array.IndexOf(_blendDraws, draw) >= 0 || Array.IndexOf(_additiveDraws, draw) >= 0 ||
                hiddenDraws?[draw] == true)
            {
                continue;
            }
            // A hidden draw does not set the chain's plane.
            (Vector3 boundsMin, Vector3 boundsMax) = _primitiveBoxes[_draws[draw].PrimitiveIndex];
            // worlds is indexed by draw, so it needs at least _draws.Count entries.
            floorY = MathF.Min(floorY, ModelGroundShadow.LowestY(boundsMin, boundsMax, worlds[draw]));
        }
        // Stays infinite when there are no draws or all were skipped; then the sphere's bottom is
        // used, e.g. centre Y 1, radius 2 gives -1.
        if (float.IsInfinity(floorY))
        {
            // No draw set a floor, so the fit under it is a placeholder.
            floorY = bounds.Center.Y - bounds.Radius;
        }
        // The raw lowest point is passed through FloorHeight with the radius before it is stored.
        _groundFloorY = ModelGroundShadow.FloorHeight(floorY, bounds.Radius);
        _groundCentre = bounds.Center;

        (Matrix4x4 light, Matrix4x4 projection, float halfExtent, _) = ModelGroundShadow.FitFromBelow(
            bounds.Center, bounds.Radius, size);
        // The fourth fit value is discarded. With System.Numerics row vectors, light * projection
        // maps world, then light space, then clip space.
        _groundHalfExtent = halfExtent;
        _groundViewProjection = light * projection;

        // Clears only depth; the colour targets are overwritten by the passes below.
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _groundDepthFramebuffer);
        gl.Viewport(0, 0, (uint)size, (uint)size);
        gl.Enable(EnableCap.DepthTest);
        gl.DepthFunc(DepthFunction.Less);
        gl.DepthMask(true);
        gl.Clear((uint)ClearBufferMask.DepthBufferBit);
        // The colour write is silenced by the mask; only depth is kept.
        gl.Uniform1(_depthOnlyLocation, 1);
        // Colour writes stay off for the whole depth loop and come back on right after it.
        gl.ColorMask(false, false, false, false);
        // As in the floor search, hidden draws cast nothing into the depth: drawDepthOnly draws
        // nothing for them.
        for (int i = 0; i < _draws.Count; i++)
        {
            // This loop skips only blend and additive draws; the hidden flag is not checked here.
            if (Array.IndexOf(_blendDraws, i) < 0 && Array.IndexOf(_additiveDraws, i) < 0)
            {
                drawDepthOnly(i, _groundViewProjection, false);
            }
        }
        // Restored before the passes, which need colour writes.
        gl.ColorMask(true, true, true, true);
        gl.Uniform1(_depthOnlyLocation, 0);

        (float spanNear, float spanFar) = ModelGroundShadow.DepthSpan(bounds.Radius);
        // Sits two radii below the centre, e.g. centre Y 1 and radius 2 give -3.
        float depthLimit = bounds.Center.Y - 2 * bounds.Radius;

        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _groundFramebuffer);
        // Depth test, culling and blending stay off when this method returns; DrawGroundQuad turns
        // depth and blend back on itself.
        gl.Disable(EnableCap.DepthTest);
        gl.DepthMask(false);
        gl.Disable(EnableCap.CullFace);
        gl.Disable(EnableCap.Blend);
        gl.UseProgram(_groundProgram);
        gl.Uniform1(_groundTexLocation, 0);
        // The first component is depthLimit plus spanNear, measured from the stored floor height;
        // the second is spanFar.
        gl.Uniform2(_groundHeightLocation, depthLimit + spanNear - _groundFloorY, spanFar);
        gl.Uniform1(_groundRadiusLocation, bounds.Radius);
        gl.BindVertexArray(_fullscreenVao);
        gl.ActiveTexture(GLEnum.Texture0);
        // A UV step of 3.5 texels, e.g. size 512 gives about 0.00684.
        float texel = 3.5f / size;
        // Depth goes to A (mode 0), A to B along X (mode 1), then B back to A along Y (mode 2), so
        // the finished result is in A.
        Pass(0, _groundDepthTexture, _groundTextureA, 0, 0);
        Pass(1, _groundTextureA, _groundTextureB, texel, 0);
        Pass(2, _groundTextureB, _groundTextureA, 0, texel);
        // Leaves texture B attached, so A, which holds the result, is no longer attached;
        // _groundFramebuffer stays bound on return.
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, _groundTextureB, 0);
        gl.BindTexture(GLEnum.Texture2D, 0);
        gl.BindVertexArray(0);
    }

    /// Alpha-composite the prepared shadow over the scene at the ground's own depth.
    private unsafe void DrawGroundQuad(GL gl, Matrix4x4 viewProjection, float alpha, bool debugView)
    {
        // Four corners on the plane under the model.
        float* corners = stackalloc float[12];
        // Corners go (−,−), (+,−), (+,+), (−,+) in X and Z, a loop around the square; e.g. centre
        // 0 and extent 2 give (−2,−2), (2,−2), (2,2), (−2,2), all at the floor Y.
        Vector3 c = _groundCentre;
        float e = _groundHalfExtent;
        float y = _groundFloorY;
        float[] xs = { c.X - e, c.X + e, c.X + e, c.X - e };
        float[] zs = { c.Z - e, c.Z - e, c.Z + e, c.Z + e };
        for (int i = 0; i < 4; i++)
        {
            corners[i * 3] = xs[i]; corners[i * 3 + 1] = y; corners[i * 3 + 2] = zs[i];
        }
        // Both transforms must be the ones the chain's depth was rendered under.
        Matrix4x4 groundViewProjection = _groundViewProjection;

        gl.UseProgram(_groundQuadProgram);
        // A Matrix4x4 is 16 contiguous floats, so its address is passed straight in, untransposed.
        gl.UniformMatrix4(_quadViewProjLocation, 1, false, (float*)&viewProjection);
        gl.UniformMatrix4(_quadGroundVpLocation, 1, false, (float*)&groundViewProjection);
        // Twelve floats upload as four vec3 values.
        gl.Uniform3(_quadCornersLocation, 4, corners);
        gl.Uniform1(_quadTexLocation, 0);
        gl.Uniform1(_quadAlphaLocation, alpha);
        gl.Uniform1(_quadViewLocation, debugView ? 1 : 0);
        gl.ActiveTexture(GLEnum.Texture0);
        gl.BindTexture(GLEnum.Texture2D, _groundTextureA);
        // The fullscreen VAO supplies no positions here; the six vertices, two triangles, take
        // them from the corners uniform.
        gl.BindVertexArray(_fullscreenVao);

        // The depth test is what keeps this behind the model, so it stays on — but on this target
        // it is still a *reader*, and must not be a writer.
        gl.Enable(EnableCap.DepthTest);
        // Lequal with writes off lets the quad pass where nothing nearer was drawn without
        // changing the depth buffer.
        gl.DepthFunc(DepthFunction.Lequal);
        gl.DepthMask(false);
        gl.Disable(EnableCap.CullFace);
        if (debugView)
        {
            gl.Disable(EnableCap.Blend);
        }
        else
        {
            // One and OneMinusSrcAlpha expect the shader to output premultiplied alpha; the debug
            // view draws opaque.
            gl.Enable(EnableCap.Blend);
            gl.BlendFunc(BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);
        }
        gl.DrawArrays(PrimitiveType.Triangles, 0, 6);
        // Puts blend, depth mask and Less back to the state the depth pass expects; the depth test
        // stays enabled.
        gl.Disable(EnableCap.Blend);
        gl.DepthMask(true);
        gl.DepthFunc(DepthFunction.Less);
        gl.BindTexture(GLEnum.Texture2D, 0);
    }

    /// <summary>
    /// Each name is deleted only if nonzero and then zeroed, so a second call does nothing.
    /// </summary>
    private void DeleteShadowMap(GL gl)
    {
        if (_shadowFramebuffer != 0)
        {
            gl.DeleteFramebuffer(_shadowFramebuffer);
            _shadowFramebuffer = 0;
        }
        if (_shadowTexture != 0)
        {
            gl.DeleteTexture(_shadowTexture);
            _shadowTexture = 0;
        }
        _shadowSize = 0;
    }

    /// <summary>
    /// On a compile failure it reads the log, deletes the shader and throws with the stage and log;
    /// on success the caller owns the returned shader.
    /// </summary>
    private static uint CompileShader(GL gl, GLEnum kind, string source)
    {
        uint shader = gl.CreateShader(kind);
        gl.ShaderSource(shader, source);
        gl.CompileShader(shader);
        gl.GetShader(shader, ShaderParameterName.CompileStatus, out int compiled);
        if (compiled == 0)
        {
            string log = gl.GetShaderInfoLog(shader);
            gl.DeleteShader(shader);
            throw new InvalidOperationException($"Model {kind} failed to compile: {log}");
        }
        return shader;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // When no GPU objects or targets were created, no GPU release is dispatched at all.
            if (!_gpuReady && _targets.Count == 0)
            {
                return;
            }
            Dispatcher.InvokeChecked(ReleaseGpuResources, default);
        }
        base.Dispose(disposing);
    }

    private void ReleaseGpuResources()
    {
        // Submit(true) makes Skia wait for the GPU, so queued work is finished before its images
        // and framebuffers are retired.
        GrContext.Flush();
        GrContext.Submit(true);
        foreach (ViewportTarget target in _targets.Values)
        {
            // Skia-backed images and framebuffers go to the device's retire list instead of being
            // deleted here.
            _glDevice.Retired.Retire(target.Image);
            _glDevice.Retired.Retire(target.Framebuffer);
            _glDevice.Retired.Retire(target.DisplayImage);
            _glDevice.Retired.Retire(target.DisplayFramebuffer);
            _glDevice.Retired.Retire(target.RefineMeanImage);
            // Some refine targets may be null; each one is handed to Retire as it stands.
            foreach (GlFramebufferTarget? refine in new GlFramebufferTarget?[]
                { target.RefineFrame, target.RefineHiA, target.RefineHiB, target.RefineLoB, target.RefineMean })
            {
                _glDevice.Retired.Retire(refine);
            }
            // Raw GL textures are deleted directly, here and through DeleteDepthCopy and
            // DeleteAoTarget.
            if (target.SceneCopyTexture != 0)
            {
                GL.DeleteTexture(target.SceneCopyTexture);
            }
            DeleteDepthCopy(GL, target);
            DeleteAoTarget(GL, target);
        }
        // Targets are cleared even when the scene-wide objects below were never created.
        _targets.Clear();
        CurrentFrameImage = null;
        // Scene-wide programs, buffers and textures exist only once _gpuReady is set.
        if (_gpuReady)
        {
            var gl = GL;
            if (_jointTexture != 0)
            {
                gl.DeleteTexture(_jointTexture);
                _jointTexture = 0;
                // The stored palette is dropped together with the texture that held it.
                _uploadedPalette = null;
            }
            // Only each primitive's VAO and buffers are deleted here; its texture ids belong to
            // _materialTextures.
            foreach (GpuPrimitive primitive in _gpuPrimitives)
            {
                gl.DeleteVertexArray(primitive.Vao);
                gl.DeleteBuffer(primitive.Vbo);
                gl.DeleteBuffer(primitive.Ebo);
            }
            foreach (uint texture in _materialTextures)
            {
                gl.DeleteTexture(texture);
            }
            _materialTextures.Clear();
            gl.DeleteProgram(_program);
            if (_aoProgram != 0)
            {
                gl.DeleteProgram(_aoProgram);
                _aoProgram = 0;
            }
            if (_fullscreenVao != 0)
            {
                gl.DeleteVertexArray(_fullscreenVao);
                _fullscreenVao = 0;
            }
            DeleteShadowMap(gl);
            DeleteGroundTargets(gl);
            if (_groundProgram != 0)
            {
                gl.DeleteProgram(_groundProgram);
                _groundProgram = 0;
            }
            if (_groundQuadProgram != 0)
            {
                gl.DeleteProgram(_groundQuadProgram);
                _groundQuadProgram = 0;
            }
            if (_boxProgram != 0)
            {
                gl.DeleteProgram(_boxProgram);
                _boxProgram = 0;
            }
            // The decode program is only deleted when the accumulate program exists; the two are
            // freed as a pair.
            if (_accumulateProgram != 0)
            {
                gl.DeleteProgram(_accumulateProgram);
                gl.DeleteProgram(_decodeProgram);
                _accumulateProgram = _decodeProgram = 0;
            }
            // Emptying the array and clearing _gpuReady makes a second call skip this whole block.
            _gpuPrimitives = Array.Empty<GpuPrimitive>();
            _gpuReady = false;
        }
    }

    /// <summary>
    /// Record-struct equality compares Encoded by array reference, so two keys with equal bytes in
    /// different arrays are not equal.
    /// </summary>
    private readonly record struct TextureKey
    {
        public byte[] Encoded { get; init; }
        public bool Srgb { get; init; }
        public int WrapS { get; init; }
        public int WrapT { get; init; }

        public TextureKey(byte[] Encoded, bool Srgb, int WrapS, int WrapT)
        {
            this.Encoded = Encoded;
            this.Srgb = Srgb;
            this.WrapS = WrapS;
            this.WrapT = WrapT;
        }

        public void Deconstruct(out byte[] Encoded, out bool Srgb, out int WrapS, out int WrapT)
        {
            Encoded = this.Encoded;
            Srgb = this.Srgb;
            WrapS = this.WrapS;
            WrapT = this.WrapT;
        }
    }

    /// <summary>
    /// A per-pane render target: the Skia GL image the display draws, the FBO that renders into it, and the size it was
    /// made at.
    /// </summary>
    private sealed class ViewportTarget
    {
        /// <summary>
        /// Each target owns its own refinement state, created along with the target.
        /// </summary>
        public readonly ModelRefinement Refinement = new();
        public GlFramebufferTarget? Framebuffer;
        public SKImage? Image;
        public SizeI RenderedSize;
        public int Factor;
        public GlFramebufferTarget? DisplayFramebuffer;
        public SKImage? DisplayImage;
        public GlFramebufferTarget? RefineFrame;
        public GlFramebufferTarget? RefineHiA, RefineHiB, RefineLoB;
        public GlFramebufferTarget? RefineMean;
        public SKImage? RefineMeanImage;

        public ModelCamera? RenderedCamera;
        public SizeI RenderedViewport;
        public ModelPose? RenderedPose;
        public ModelEnvironment RenderedEnvironment;
        public string? RenderedCustomEnvironment;
        public ModelPose? RenderedPoseForGround;
        public ModelNodeSet RenderedHiddenNodes;
        public ModelPassFlags? RenderedLooks;

        public bool Interactive;
        public long UseStamp;

        /// <summary>
        /// Raw GL names with the sizes they were made at; ReleaseGpuResources deletes them directly
        /// or through DeleteDepthCopy and DeleteAoTarget.
        /// </summary>
        public uint SceneCopyTexture;
        public int SceneCopyWidth;
        public int SceneCopyHeight;
        public uint DepthCopyTexture;
        public uint DepthCopyFramebuffer;
        public int DepthCopyWidth;
        public int DepthCopyHeight;
        public uint AoTexture;
        public uint AoBlurTexture;
        public uint AoFramebuffer;
        public int AoWidth;
        public int AoHeight;
    }

    /// <summary>One primitive's GPU buffers and material textures.</summary>
    private readonly partial record struct GpuPrimitive : IEquatable<GpuPrimitive>
    {
        /// <summary>
        /// GL names only; 0 means none. Texture ids are not owned per primitive and are freed
        /// through the scene's material texture list.
        /// </summary>
        public uint Vao { get; init; }
        public uint Vbo { get; init; }
        public uint Ebo { get; init; }
        public uint IndexCount { get; init; }
        public uint TextureId { get; init; }
        public uint MrTextureId { get; init; }
        public uint EmissiveTextureId { get; init; }
        public uint TransmissionTextureId { get; init; }
        public uint NormalTextureId { get; init; }
        public uint CcTextureId { get; init; }
        public uint SgTextureId { get; init; }

        /// <summary>
        /// Parameters run in a different order from the properties (Cc before Normal, Transmission
        /// after Sg), so positional callers must follow this order; Skinned defaults to false.
        /// </summary>
        public GpuPrimitive(uint Vao, uint Vbo, uint Ebo, uint IndexCount, uint TextureId, uint MrTextureId,
            uint EmissiveTextureId, uint CcTextureId, uint NormalTextureId, uint SgTextureId,
            uint TransmissionTextureId, uint SpecularTextureId, uint SpecularColorTextureId,
            bool Skinned = false)
        {
            this.Vao = Vao;
            this.Vbo = Vbo;
            this.Ebo = Ebo;
            this.IndexCount = IndexCount;
            this.TextureId = TextureId;
            this.MrTextureId = MrTextureId;
            this.EmissiveTextureId = EmissiveTextureId;
            this.CcTextureId = CcTextureId;
            this.NormalTextureId = NormalTextureId;
            this.SgTextureId = SgTextureId;
            this.TransmissionTextureId = TransmissionTextureId;
            this.SpecularTextureId = SpecularTextureId;
            this.SpecularColorTextureId = SpecularColorTextureId;
            this.Skinned = Skinned;
        }
    }
}
