/*
 * Renders a model scene into per-viewport GL framebuffers and hands the result to Skia as an
 * image. Render runs a sequence of raw GL passes between a Skia flush and a Skia state reset: an
 * optional ground-shadow chain, a shadow map, an ambient-occlusion depth prepass, then the opaque,
 * ground, reflective, sorted blended, transmissive and additive draws. PublishFrame then resolves
 * that framebuffer into a display framebuffer. For jittered frames after the first, it instead
 * accumulates into ping-pong hi/lo targets and decodes a running mean. Publish picks which image
 * and which sub-rectangle are shown. Viewport targets are capped in number, evicted by use stamp,
 * and their GL objects are handed to the device's retired queue.
 */
using System.Numerics;
using SkiaSharp;
using Silk.NET.OpenGL;
using OblaRo.Graphics;
using OblaRo.Graphics.Rendering;
using OblaRo.Spatial;

namespace OblaRo.Media;

public sealed partial class SkiaModelScene : Disposable, IModelScene
{
    /// <summary>
    /// Set by Publish and nulled by DisposeTarget whenever it refers to an image of a target being
    /// torn down, so it never keeps pointing at a retired view.
    /// </summary>
    public SkiaSharp.SKImage? CurrentFrameImage { get; private set; }
    /// <summary>
    /// The sub-rectangle of CurrentFrameImage that holds rendered pixels; SKRectI.Empty when there
    /// is no image.
    /// </summary>
    public SkiaSharp.SKRectI CurrentFrameSource { get; private set; }

    /// <summary>
    /// Output size is the render size divided by the supersampling factor; for example, 1600x1200
    /// at factor 2 gives 800x600. Frame 0 goes straight to the display framebuffer, while every
    /// later frame is folded into the refinement history.
    /// </summary>
    private void PublishFrame(
        ViewportTarget target,
        int frame,
        int factor,
        SizeI renderSize,
        SizeI displaySize)
    {
        var gl = GL;
        var width = renderSize.Width / factor;
        var height = renderSize.Height / factor;
        // Skia's queued work must reach GL before the raw passes below read or overwrite these
        // framebuffers.
        GrContext.Flush();

        // Frame 0 starts a fresh history. Factor 2 box-filters into the display framebuffer; any
        // other factor copies, and only when a display framebuffer exists.
        if (frame == 0)
        {
            if (factor == 2)
                GlBoxDownsample.Run(gl, _boxProgram, _fullscreenVao,
                    target.Framebuffer.TextureId,
                    target.DisplayFramebuffer.FramebufferId,
                    width, height);
            else if (target.DisplayFramebuffer is { } display)
                GlRefinement.Copy(gl, _accumulateProgram, _fullscreenVao,
                    target.Framebuffer.TextureId,
                    display.FramebufferId, width, height);
        }
        else
        {
            // Refinement targets are created lazily, at display size, on the first jittered frame.
            EnsureRefinementTargets(target, displaySize);
            // This frame's sample is resolved into RefineFrame the same way frame 0 is resolved
            // into the display framebuffer.
            if (factor == 2)
                GlBoxDownsample.Run(gl, _boxProgram, _fullscreenVao,
                    target.Framebuffer.TextureId, target.RefineFrame.FramebufferId, width, height);
            else
                GlRefinement.Copy(gl, _accumulateProgram, _fullscreenVao,
                    target.Framebuffer.TextureId, target.RefineFrame.FramebufferId, width, height);

            // Ping-pong by frame parity: whichever high buffer holds
            // the previous sum is the source read, the other the
            // destination.
            var (hiSource, loSource, hiDestination, loDestination) = (frame - 1) % 2 == 0
                ? (target.RefineHiA.TextureId, target.DisplayFramebuffer.TextureId,
                    target.RefineHiB.FramebufferId, target.RefineLoB.FramebufferId)
                : (target.RefineHiB.TextureId, target.RefineLoB.TextureId,
                    target.RefineHiA.FramebufferId, target.DisplayFramebuffer.FramebufferId);
            // The views are the textures behind the destinations just chosen. Frame 1 reads HiA
            // plus the display texture (frame 0's output) and writes HiB/LoB. Frame 2 reads
            // HiB/LoB and writes HiA plus the display framebuffer, so the display target doubles
            // as the A pair's low half.
            var (hiDestinationView, loDestinationView) = frame % 2 == 0
                ? (target.RefineHiA.TextureId, target.DisplayFramebuffer.TextureId)
                : (target.RefineHiB.TextureId, target.RefineLoB.TextureId);
            // The flag is true only on frame 1, the first accumulation, before any earlier
            // Accumulate has written HiA.
            GlRefinement.Accumulate(gl, _accumulateProgram, _fullscreenVao, hiSource, loSource,
                target.RefineFrame.TextureId, frame == 1, hiDestination, loDestination, width, height);
            // frame + 1 is the number of samples in the sum, frames 0 through this one; frame 3
            // passes 4. The result lands in RefineMean, which Publish shows once more than one
            // frame exists.
            GlRefinement.Decode(gl, _decodeProgram, _fullscreenVao, hiDestinationView,
                loDestinationView, frame + 1, target.RefineMean.FramebufferId, width, height);
        }
        // Unbinds so Skia does not inherit the last refinement target, then makes Skia re-read GL
        // state it cannot track.
        gl.BindFramebuffer(GLEnum.Framebuffer, 0);
        GrContext.ResetContext();
    }

    /// <summary>
    /// RefineMean is allocated last and serves as the sentinel: if it exists, the five targets are
    /// taken as present and their size is left as first allocated.
    /// </summary>
    private void EnsureRefinementTargets(ViewportTarget target, SizeI size)
    {
        if (target.RefineMean is not null) return;
        target.RefineFrame = new GlFramebufferTarget(_glDevice, size.Width, size.Height, useDepth: false);
        target.RefineHiA = new GlFramebufferTarget(_glDevice, size.Width, size.Height, useDepth: false);
        target.RefineHiB = new GlFramebufferTarget(_glDevice, size.Width, size.Height, useDepth: false);
        target.RefineLoB = new GlFramebufferTarget(_glDevice, size.Width, size.Height, useDepth: false);
        target.RefineMean = new GlFramebufferTarget(_glDevice, size.Width, size.Height, useDepth: false);
        // Bottom-left origin matches GL's row order, as for the other image views in this file.
        target.RefineMeanImage = target.RefineMean.CreateImageView(GRSurfaceOrigin.BottomLeft);
    }

    /// <summary>
    /// The refinement mean is preferred once the refinement has more than one frame; otherwise the
    /// display image, and failing that the full-size render image.
    /// </summary>
    private SKImage Publish(ViewportTarget target)
    {
        var image = target.Refinement.Frames > 1 && target.RefineMeanImage is not null
            ? target.RefineMeanImage
            : target.DisplayImage ?? target.Image;
        // With nothing to show, both published properties are cleared so callers do not draw a
        // stale frame.
        if (image is null)
        {
            CurrentFrameImage = null;
            CurrentFrameSource = SKRectI.Empty;
            return null;
        }
        // Content size is the rendered size divided by the factor, the same division PublishFrame
        // uses for its passes.
        var width = target.RenderedSize.Width / target.Factor;
        var height = target.RenderedSize.Height / target.Factor;
        // GL framebuffers read bottom-up, so the content lives in the BOTTOM rows
        // of the texture; a bottom-aligned source places it directly.
        CurrentFrameImage = image;
        // For a 1080-row image holding 800x600 of content, the source is left 0, top 480, right
        // 800, bottom 1080.
        CurrentFrameSource = new SKRectI(0, image.Height - height, width, image.Height);
        CurrentFrameInteractive = target.Interactive;
        return image;
    }

    // At the cap of eight targets: drop the least-recently-rendered target
    // by its use stamp.
    private void EvictStaleTarget()
    {
        // Below the cap, nothing is evicted.
        if (_targets.Count < MaxViewportTargets)
        {
            return;
        }

        // A linear scan for the smallest UseStamp; strict less-than keeps the first minimum met in
        // enumeration order.
        var victim = default(ModelViewportKey);
        var oldest = long.MaxValue;
        foreach (var (key, candidate) in _targets)
        {
            if (candidate.UseStamp < oldest)
            {
                oldest = candidate.UseStamp;
                victim = key;
            }
        }

        // The entry is removed before its GL objects are retired, so no lookup can return a
        // half-disposed target.
        if (_targets.Remove(victim, out var stale))
        {
            DisposeTarget(stale);
        }
    }

    /// <summary>
    /// Serves both eviction and RecreateFramebuffer, which reuses the same target object. Every GL
    /// resource is released and every reference nulled, leaving the target empty but reusable.
    /// </summary>
    private void DisposeTarget(ViewportTarget target)
    {
        // Published images are checked against each view before it is retired, so
        // CurrentFrameImage is nulled instead of left dangling.
        if (ReferenceEquals(CurrentFrameImage, target.Image)) CurrentFrameImage = null;
        if (ReferenceEquals(CurrentFrameImage, target.DisplayImage)) CurrentFrameImage = null;
        // Objects go to the device's retired queue rather than being disposed inline, and each
        // reference is cleared right after.
        _glDevice.Retired.Retire(target.Image); target.Image = null;
        _glDevice.Retired.Retire(target.Framebuffer); target.Framebuffer = null;
        _glDevice.Retired.Retire(target.DisplayImage); target.DisplayImage = null;
        _glDevice.Retired.Retire(target.DisplayFramebuffer); target.DisplayFramebuffer = null;
        if (ReferenceEquals(CurrentFrameImage, target.RefineMeanImage)) CurrentFrameImage = null;
        _glDevice.Retired.Retire(target.RefineMeanImage); target.RefineMeanImage = null;
        // The five refinement framebuffers are retired together; they may be null if refinement
        // never ran.
        foreach (var targetAttachment in new[] { target.RefineFrame, target.RefineHiA, target.RefineHiB, target.RefineLoB, target.RefineMean })
        {
            _glDevice.Retired.Retire(targetAttachment);
        }
        target.RefineFrame = target.RefineHiA = target.RefineHiB = target.RefineLoB = target.RefineMean = null;
        // Resetting the refinement counter makes the next published frame start a new
        // accumulation.
        target.Refinement.Reset();
        // The scene copy is a bare GL texture name where 0 means none, so it is deleted directly
        // and its size cleared to force reallocation.
        if (target.SceneCopyTexture != 0)
        {
            GL.DeleteTexture(target.SceneCopyTexture);
            target.SceneCopyTexture = 0;
            target.SceneCopyWidth = target.SceneCopyHeight = 0;
        }
        DeleteDepthCopy(GL, target);
        DeleteAoTarget(GL, target);
    }

    public int PrimitiveCount => _primitives.Count;

    public int DrawCount => _draws.Count;

    public float BoundingRadius => _radius;

    /// <summary>
    /// True if any primitive emits light through a factor, a texture or additive blending; it scans
    /// every primitive on each read.
    /// </summary>
    public bool HasEmissive => _primitives.Any(
        p => p.EmissiveFactor != Vector3.Zero || p.EmissiveTexture is not null || p.Additive);

    private void RecreateFramebuffer(
        ViewportTarget target, SizeI size, SizeI? displaySize, bool refine = false)
    {
        // Counts every reallocation. The existing resources are then released, which also discards
        // any refinement history.
        FramebufferAllocations++;
        DisposeTarget(target);
        // The main target carries depth and is sized by the caller's framebuffer size, which can
        // exceed the render size set as viewport in Render.
        target.Framebuffer = new GlFramebufferTarget(
            _glDevice, size.Width, size.Height, useDepth: true);
        target.Image = target.Framebuffer.CreateImageView(GRSurfaceOrigin.BottomLeft);
        if (displaySize is { } display)
        {
            // The display target is colour-only at display size. Refinement targets are created
            // only with a display size and refine set.
            target.DisplayFramebuffer = new GlFramebufferTarget(
                _glDevice, display.Width, display.Height, useDepth: false);
            target.DisplayImage = target.DisplayFramebuffer.CreateImageView(GRSurfaceOrigin.BottomLeft);
            if (refine)
            {
                EnsureRefinementTargets(target, display);
            }
        }
    }

    /// <summary>
    /// Precondition: target.Framebuffer exists, as RecreateFramebuffer leaves it. Frame 0 renders
    /// unjittered; later frames shift the projection by a sub-pixel jitter for PublishFrame to
    /// accumulate.
    /// </summary>
    private unsafe void Render(ViewportTarget target, ModelCamera camera, SizeI fboSize,
        SizeI renderSize, SizeI viewportPixels, Matrix4x4[] worlds,
        Matrix4x4[][] palettes, ModelBounds bounds,
        ModelEnvironment environment, string? customEnvironment, ModelRenderPasses passes,
        int frame = 0, bool[]? hiddenDraws = null)
    {
        // Flush Skia's pending work before the raw GL passes below.
        GrContext.Flush();
        var gl = GL;
        // A custom environment, when given, takes precedence over the built-in environment choice.
        var rig = customEnvironment is null
            ? ResolveEnvironmentMap(gl, environment)
            : ResolveCustomEnvironmentMap(gl, customEnvironment);
        gl.BindFramebuffer(GLEnum.Framebuffer, target.Framebuffer!.FramebufferId);
        // The viewport covers renderSize only; fboSize is used just where the whole attachment is
        // read or scaled.
        gl.Viewport(0, 0, (uint)renderSize.Width, (uint)renderSize.Height);
        // Explicit state, re-applied every pass: state other GL users left
        // behind is not part of the backend's Skia-facing state reset.
        gl.Disable(EnableCap.ScissorTest);
        gl.Disable(EnableCap.Blend);
        gl.Disable(EnableCap.StencilTest);
        gl.CullFace(TriangleFace.Back);
        gl.Enable(EnableCap.DepthTest);
        gl.DepthFunc(DepthFunction.Less);
        gl.DepthMask(true);
        gl.ColorMask(true, true, true, true);
        gl.ClearColor(0f, 0f, 0f, 0f);
        // GLES only offers the float form of ClearDepth.
        bool depthClearNeedsFloat = _glDevice.GlContext.IsGles;
        if (depthClearNeedsFloat) gl.ClearDepth(1.0f); else gl.ClearDepth(1.0);
        gl.Clear((uint)(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit));

        var (view, projection, eye, keyDirection, near, far) =
            ComputeCamera(camera, viewportPixels, bounds);
        // Frame 0 keeps the exact projection.
        if (frame > 0)
        {
            // Sub-pixel jitter for progressive refinement: the projection is
            // offset by this frame's sample position.
            var jitter = ModelJitter.Offset(frame);
            // M31/M32 scale view-space z into clip x/y. With a perspective w of -z this becomes a
            // fixed NDC shift of 2·jitter/size, i.e. jitter pixels; width 800 with jitter 0.25
            // gives M31 = -0.000625.
            projection.M31 = -2f * jitter.X / renderSize.Width;
            projection.M32 = -2f * jitter.Y / renderSize.Height;
        }
        // Seamless cube-map filtering is enabled only off GLES.
        if (!_glDevice.GlContext.IsGles) gl.Enable(EnableCap.TextureCubeMapSeamless);
        gl.UseProgram(_program);
        gl.Uniform3(_lightDirLocation, keyDirection.X, keyDirection.Y, keyDirection.Z);
        gl.Uniform3(_eyePosLocation, eye.X, eye.Y, eye.Z);
        // Sampler units are a fixed layout, set once per pass.
        gl.Uniform1(_textureLocation, 0);
        gl.Uniform1(_envMapLocation, EnvironmentUnit);
        gl.Uniform1(_mrTextureLocation, 2);
        gl.Uniform1(_brdfLutLocation, BrdfLutUnit);
        gl.Uniform1(_envIrradianceLocation, IrradianceUnit);
        // Sampler objects are context state the Skia backend's ResetContext
        // does not restore; clearing the bindings on every unit this shader
        // uses leaves the texture parameters in charge.
        for (uint unit = 0; unit < SamplerUnitsUsed; unit++)
        {
            gl.BindSampler(unit, 0);
        }
        // Joint palette sampler bound once, on unit 8.
        gl.Uniform1(_jointTexLocation, 8);
        gl.ActiveTexture(TextureUnit.Texture8);
        gl.BindTexture(GLEnum.Texture2D, _jointTexture);
        gl.ActiveTexture(TextureUnit.Texture0);
        // The environment units, never rebound per draw: the irradiance map,
        // the BRDF LUT and the prefiltered specular map.
        gl.ActiveTexture((TextureUnit)(TextureUnit.Texture0 + IrradianceUnit));
        gl.BindTexture(TextureTarget.TextureCubeMap, rig.Irradiance);
        gl.ActiveTexture((TextureUnit)(TextureUnit.Texture0 + BrdfLutUnit));
        gl.BindTexture(GLEnum.Texture2D, EnsureBrdfLut(gl));
        gl.ActiveTexture((TextureUnit)(TextureUnit.Texture0 + EnvironmentUnit));
        gl.BindTexture(TextureTarget.TextureCubeMap, rig.Specular);
        gl.Uniform1(_emissiveTextureLocation, 3);
        gl.Uniform1(_ccTextureLocation, 4);
        gl.Uniform1(_normalTextureLocation, 5);
        gl.Uniform1(_sceneTexLocation, SceneCopyUnit);
        gl.Uniform1(_sgTextureLocation, 7);
        gl.Uniform1(_shadowMapLocation, ShadowUnit);
        gl.Uniform1(_transmissionTextureLocation, 0);
        gl.Uniform1(_aoTexSamplerLocation, AoUnit);
        // The shadow map and ambient occlusion units stay unbound until
        // their passes bind them.
        gl.ActiveTexture(TextureUnit.Texture9);
        gl.BindTexture(GLEnum.Texture2D, 0);
        gl.ActiveTexture(TextureUnit.Texture15);
        gl.BindTexture(GLEnum.Texture2D, 0);
        gl.ActiveTexture(GLEnum.Texture0);
        gl.Uniform1(_specularTextureLocation, 10);
        gl.Uniform1(_specularColorTextureLocation, 11);
        // view and projection are captured by the local functions below, which turns them into
        // closure fields whose address cannot be taken directly; these uncaptured copies can be
        // passed by pointer.
        var viewMatrix = view;
        var projectionMatrix = projection;
        gl.UniformMatrix4(_viewLocation, 1, false, (float*)&viewMatrix);
        gl.UniformMatrix4(_projLocation, 1, false, (float*)&projectionMatrix);
        gl.Uniform2(_nearFarLocation, near, far);
        // Depth, glass, ambient-occlusion, depth-only and shadow uniforms all start off; each pass
        // below turns its own on only after its inputs exist.
        gl.Uniform1(_hasDepthLocation, 0);
        gl.Uniform1(_glassPassLocation, 0);
        gl.Uniform1(_depthTexLocation, DepthUnit);
        gl.Uniform2(_aoScaleLocation, 1f / fboSize.Width, 1f / fboSize.Height);
        gl.Uniform2(_viewportLocation, (float)renderSize.Width, (float)renderSize.Height);
        gl.Uniform1(_ssaoLocation, 0);
        gl.Uniform1(_depthOnlyLocation, 0);
        gl.Uniform1(_shadowLocation, 0);
        gl.Uniform1(_frameLocation, frame);
        UploadLights(gl);
        // Per-draw scratch for the 3x3 normal and UV matrices, reused by ApplyDrawState for every
        // draw in this call.
        float* normalMat = stackalloc float[9];
        float* uvMat = stackalloc float[9];
        // These flags are captured by DrawGeometry and Draw, so each draw sees their values at
        // call time; opaque draws made after the SSAO pass see ssaoActive as true.
        var ssaoMode = passes.Ssao;
        var ssaoActive = false;
        var shadowMode = passes.Shadow;
        var shadowActive = false;
        var groundMode = passes.Ground;
        var depthCopied = false;
        var groundActive = false;
        // Copies the depth attachment once per pass for the passes that
        // sample it.
        void CopyDepth()
        {
            // Several passes may need the depth copy; only the first call copies.
            if (depthCopied)
            {
                return;
            }
            gl.Disable(EnableCap.Blend);
            gl.DepthMask(false);
            gl.ColorMask(false, false, false, false);
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, target.Framebuffer!.FramebufferId);
            // CopyTexImage2D reads from the read framebuffer, so both bindings point at this
            // target. Writes are masked meanwhile and restored afterward, except blending, which
            // is left disabled.
            gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, target.Framebuffer.FramebufferId);
            EnsureDepthCopy(gl, target, fboSize);
            gl.BindTexture(GLEnum.Texture2D, target.DepthCopyTexture);
            // The whole attachment at fboSize is copied, not just the rendered viewport.
            gl.CopyTexImage2D(TextureTarget.Texture2D, 0, InternalFormat.DepthComponent24,
                0, 0, (uint)fboSize.Width, (uint)fboSize.Height, 0);
            gl.BindTexture(GLEnum.Texture2D, 0);
            gl.ColorMask(true, true, true, true);
            gl.DepthMask(true);
            depthCopied = true;
        }
        // Geometry-pass draw: depth-only rasters, optionally from the light.
        void DrawGeometry(int draw, Matrix4x4? lightViewProjection, bool geometryOnly) =>
            ApplyDrawState(gl, draw, false, geometryOnly, lightViewProjection, worlds, palettes,
                view, projection, normalMat, uvMat, ssaoActive, shadowActive, depthCopied,
                hiddenDraws);
        // Shaded draw of one node.
        void Draw(int draw, bool reflective) =>
            ApplyDrawState(gl, draw, reflective, false, null, worlds, palettes,
                view, projection, normalMat, uvMat, ssaoActive, shadowActive, depthCopied,
                hiddenDraws);
        if (groundMode != ModelGroundShadowMode.Off)
        {
            // The ground target size depends on whether the backend is WGL, as the shadow-map size
            // does below.
            var groundSize = ModelGroundShadow.SizeFor(
                _glDevice.GlContext.Backend == GlBackend.Wgl);
            var poseForGround = target.RenderedPoseForGround;
            // Re-render the ground chain only when it changes; the ground
            // quad below draws every pass.
            if (groundMode == ModelGroundShadowMode.Always || _groundSize != groundSize
                || !_groundCache.HasRendered
                || _groundCache.NeedsRender(poseForGround, hiddenDraws))
            {
                EnsureGroundTargets(gl, groundSize);
                RenderGroundChain(
                    gl, groundSize, worlds, bounds,
                    DrawGeometry,
                    hiddenDraws);
                GroundChainRenders++;
                _groundCache.MarkRendered(poseForGround, hiddenDraws);
                // RenderGroundChain leaves its own program, framebuffer, viewport and depth state
                // bound; these are restored for the main pass.
                gl.UseProgram(_program);
                gl.BindFramebuffer(FramebufferTarget.Framebuffer, target.Framebuffer!.FramebufferId);
                gl.Viewport(0, 0, (uint)renderSize.Width, (uint)renderSize.Height);
                gl.Enable(EnableCap.DepthTest);
                gl.DepthMask(true);
                gl.CullFace(TriangleFace.Back);
            }
            // Set even when the cached chain is reused, so the ground quad still draws.
            groundActive = true;
        }
        if (shadowMode != ModelShadowMode.Off)
        {
            var size = ModelShadowMap.SizeFor(
                _glDevice.GlContext.Backend == GlBackend.Wgl);
            EnsureShadowMap(gl, size);
            var (lightView, lightProjection, texelSize) =
                ModelShadowMap.LightSpace(keyDirection, bounds.Center, bounds.Radius, size);
            // System.Numerics uses row vectors, so view is applied first, then projection.
            var lightViewProjection = lightView * lightProjection;
            // Depth-only raster into the shadow map through the shared
            // geometry path; colour writes are masked.
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, _shadowFramebuffer);
            gl.Viewport(0, 0, (uint)size, (uint)size);
            gl.Clear(ClearBufferMask.DepthBufferBit);
            gl.Uniform1(_depthOnlyLocation, 1);
            gl.ColorMask(false, false, false, false);
            for (var i = 0; i < _draws.Count; i++)
            {
                // Blended and additive draws cast no shadow into the map.
                if (Array.IndexOf(_blendDraws, i) >= 0 || Array.IndexOf(_additiveDraws, i) >= 0)
                {
                    continue;
                }
                DrawGeometry(i, lightViewProjection, true);
            }
            gl.ColorMask(true, true, true, true);
            gl.Uniform1(_depthOnlyLocation, 0);
            // Cull face is reset to back after the depth raster, because the geometry draws may
            // leave a different face selected.
            gl.CullFace(TriangleFace.Back);
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, target.Framebuffer!.FramebufferId);
            gl.Viewport(0, 0, (uint)renderSize.Width, (uint)renderSize.Height);
            // The light matrix, texel size and bias are uploaded only once the map is complete,
            // for the shaded draws that sample it.
            gl.UniformMatrix4(_lightVpLocation, 1, false, (float*)&lightViewProjection);
            gl.Uniform1(_shadowTexelLocation, texelSize);
            gl.Uniform1(_shadowBiasLocation,
                ModelShadowMap.DepthBias(texelSize, ModelShadowMap.DepthRange(bounds.Radius)));
            shadowActive = true;
        }
        if (ssaoMode != ModelSsaoMode.Off)
        {
            // Raster the opaque depth through the same draw loop
            // (geometry only).
            gl.Uniform1(_depthOnlyLocation, 1);
            // Colour writes off: only the depth buffer the occlusion
            // pass samples matters.
            gl.ColorMask(false, false, false, false);
            for (var i = 0; i < _draws.Count; i++)
            {
                // Blend and additive draws write no depth.
                if (Array.IndexOf(_blendDraws, i) >= 0
                    || Array.IndexOf(_additiveDraws, i) >= 0) continue;
                DrawGeometry(i, null, true);
            }
            gl.ColorMask(true, true, true, true);
            gl.Uniform1(_depthOnlyLocation, 0);
            // The copy is taken after the prepass, so it holds the complete opaque depth the
            // occlusion pass samples.
            CopyDepth();
            RenderAmbientOcclusion(gl, target, fboSize, renderSize,
                projection, near, far, bounds, frame);
            gl.UseProgram(_program);
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, target.Framebuffer!.FramebufferId);
            gl.Viewport(0, 0, (uint)renderSize.Width, (uint)renderSize.Height);
            gl.ActiveTexture(TextureUnit.Texture15);
            // The blurred occlusion result goes on unit 15, which was cleared to 0 earlier in this
            // pass.
            gl.BindTexture(GLEnum.Texture2D, target.AoBlurTexture);
            gl.ActiveTexture(TextureUnit.Texture0);
            // The opaque depth is already in the buffer: the shaded pass
            // tests less-or-equal against it.
            gl.Enable(EnableCap.DepthTest);
            gl.DepthMask(true);
            gl.DepthFunc(DepthFunction.Lequal);
            ssaoActive = true;
        }
        // Opaque pass: every draw that neither blends nor adds.
        for (var i = 0; i < _draws.Count; i++)
        {
            if (Array.IndexOf(_blendDraws, i) < 0
                && Array.IndexOf(_additiveDraws, i) < 0)
                Draw(i, false);
        }
        // Restores the default test once the opaque draws have matched the prepass depth.
        if (ssaoActive) gl.DepthFunc(DepthFunction.Less);
        if (groundActive)
        {
            // Ground shadow quad, faded by the view's angle to the floor.
            var groundFade = ModelGroundShadow.ViewFade(eye, _groundCentre, _groundFloorY);
            // A fade of zero or less skips the quad entirely.
            if (groundFade > 0f)
            {
            // View mode draws at full opacity regardless of fade; otherwise opacity is 0.35·fade,
            // so a fade of 0.5 gives 0.175.
            DrawGroundQuad(gl, view * projection,
                groundMode == ModelGroundShadowMode.View ? 1f : 0.35f * groundFade,
                groundMode == ModelGroundShadowMode.View);
                // DrawGroundQuad binds its own program and vertex array; both are restored before
                // the next draws.
                gl.UseProgram(_program);
                gl.BindVertexArray(0);
            }
        }
        var reflectionsActive = false;
        if ((_hasReflective && passes.Reflections) || _hasTransmission)
        {
            // Reflections and transmission both sample the opaque depth; CopyDepth copies it once
            // at most.
            if (!depthCopied) CopyDepth();
        }
        if (_hasReflective && passes.Reflections)
        {
            // Copy the opaque scene for the reflective surfaces to sample.
            CopyScene(gl, target, fboSize);
            reflectionsActive = true;
            // Reflective opaque draws, drawn again over their own depth.
            if (_reflectiveOpaqueDraws.Length > 0)
            {
                gl.DepthFunc(DepthFunction.Lequal);
                gl.DepthMask(false);
                foreach (var draw in _reflectiveOpaqueDraws)
                {
                    Draw(draw, true);
                }
                gl.DepthMask(true);
                gl.DepthFunc(DepthFunction.Less);
            }
        }
        if (_blendDraws.Length > 0)
        {
            // Back to front, depth-tested against the depth the opaque
            // pass wrote.
            var order = new int[_blendDraws.Length];
            var centres = new Vector3[_blendDraws.Length];
            var facing = new float[_blendDraws.Length];
            var central = new float[_blendDraws.Length];
            for (var i = 0; i < order.Length; i++)
            {
                order[i] = i;
                centres[i] = Vector3.Transform(_blendDrawLocalCenters[i], worlds[_blendDraws[i]]);
                central[i] = Vector3.Distance(eye, centres[i]);
                // Transmissive draws key on the centre of their camera-facing
                // triangles, every other draw on its mesh centre.
                facing[i] = Vector3.Distance(eye, SortCenter(
                    i, worlds[_blendDraws[i]], eye));
            }
            // Keys within 2% of the subject radius count as ties and fall
            // back to occurrence order, since Array.Sort is unstable.
            var tie = bounds.SubjectRadius * 0.02f;
            // Primary key: facing distance, farthest first. Secondary: mesh-centre distance,
            // farthest first. Last: original index. With SubjectRadius 5 the tie band is 0.1, so
            // facing distances 3.00 and 3.05 fall through to the centre distances.
            Array.Sort(order, (x, y) =>
            {
                var frontToBack = facing[y].CompareTo(facing[x]);
                if (frontToBack != 0 && MathF.Abs(facing[y] - facing[x]) > tie)
                {
                    return frontToBack;
                }
                var nested = central[y].CompareTo(central[x]);
                return nested != 0 && MathF.Abs(central[y] - central[x]) > tie
                    ? nested : x.CompareTo(y);
            });
            gl.Enable(EnableCap.Blend);
            // One / OneMinusSrcAlpha is premultiplied-alpha blending.
            gl.BlendFunc(BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);
            gl.DepthMask(false);
            foreach (var position in order)
            {
                var draw = _blendDraws[position];
                var primitive = _primitives[_draws[draw].PrimitiveIndex];
                // Transmissive draws are held back until every other blended draw is in the colour
                // buffer.
                if (primitive.Transmission > 0f) continue;
                // Reflective shading is used only when the reflection pass copied the scene.
                Draw(draw, reflectionsActive && IsReflective(primitive));
            }
            if (_hasTransmission)
            {
                // The scene-copy texture is (re)allocated at fboSize before the first copy into
                // it.
                EnsureSceneCopy(gl, target, fboSize);
                var copies = 0;
                foreach (var position in order)
                {
                    var draw = _blendDraws[position];
                    if (_primitives[_draws[draw].PrimitiveIndex].Transmission <= 0f)
                    {
                        continue;
                    }
                    // Up to MaxSceneCopies transmissive draws each get a fresh copy, which
                    // includes glass drawn before them; later ones sample the last copy taken.
                    if (copies < MaxSceneCopies)
                    {
                        CopyScene(gl, target, fboSize);
                        copies++;
                    }
                    // Background pass: attenuates the destination by the
                    // surface's alpha.
                    gl.BlendFunc(BlendingFactor.Zero, BlendingFactor.OneMinusSrcAlpha);
                    gl.Uniform1(_glassPassLocation, 1);
                    Draw(draw, false);
                    // Surface pass, added over the attenuated background.
                    gl.BlendFunc(BlendingFactor.One, BlendingFactor.One);
                    gl.Uniform1(_glassPassLocation, 2);
                    Draw(draw, false);
                }
                // Restores the glass uniform and the premultiplied blend for anything drawn after.
                gl.Uniform1(_glassPassLocation, 0);
                gl.BlendFunc(BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);
            }
            gl.DepthMask(true);
            gl.Disable(EnableCap.Blend);
        }
        if (_additiveDraws.Length > 0)
        {
            // Additive accumulation: source factor ONE, destination factor
            // ONE, no depth writes - a glow over the completed image that
            // leaves its alpha unchanged.
            gl.Enable(EnableCap.Blend);
            gl.BlendFuncSeparate(BlendingFactor.One, BlendingFactor.One,
                BlendingFactor.Zero, BlendingFactor.One);
            gl.DepthMask(false);
            foreach (var draw in _additiveDraws)
            {
                Draw(draw, false);
            }
            gl.DepthMask(true);
            gl.Disable(EnableCap.Blend);
        }
        // Leaves no program, vertex array or framebuffer bound before Skia resets its cached
        // state.
        gl.BindVertexArray(0);
        gl.UseProgram(0);
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        // Raw GL state changes bypass Skia's state tracking; reset it.
        GrContext.ResetContext();
    }

    // Sort position for back-to-front order: transmissive draws use the
    // centre of their camera-facing triangles, every other draw its mesh
    // bounds centre.
    private Vector3 SortCenter(int blendIndex, Matrix4x4 world, Vector3 eye)
    {
        var center = Vector3.Transform(
            _blendDrawLocalCenters[blendIndex], world);
        var primitive = _primitives[
            _draws[_blendDraws[blendIndex]].PrimitiveIndex];
        // Only transmissive primitives scan their triangles; others return the transformed bounds
        // centre.
        if (primitive.Transmission <= 0f) return center;
        var positions = primitive.Positions;
        var indices = primitive.Indices;
        // A mirroring world transform flips triangle winding, so the facing
        // test follows the sign of the determinant.
        var handednessFlip = world.GetDeterminant() < 0f;
        var accumulated = Vector3.Zero;
        var counted = 0;
        // i + 2 < Length stops before a trailing partial triangle.
        for (var i = 0; i + 2 < indices.Length; i += 3)
        {
            var a = Vector3.Transform(positions[(int)indices[i]], world);
            var b = Vector3.Transform(positions[(int)indices[i + 1]], world);
            var c = Vector3.Transform(positions[(int)indices[i + 2]], world);
            // Keeps triangles facing the eye; degenerate ones (zero cross
            // product) drop out.
            var signed = Vector3.Dot(Vector3.Cross(b - a, c - a), eye - a);
            // A positive signed volume means the triangle faces the eye; under a mirroring
            // transform the sign flips, and a zero result is never counted.
            if (handednessFlip ? signed < 0f : signed > 0f)
            {
                accumulated += a + b + c;
                counted += 3;
            }
        }
        // Each facing triangle contributes its three vertices, so the result is their mean. With
        // no facing triangle, the bounds centre is used.
        return counted > 0 ? accumulated / counted : center;
    }

    // Allocates the scene-copy texture the reflective and transmissive
    // passes sample, re-created when the size changes.
    private static unsafe void EnsureSceneCopy(
        GL gl, ViewportTarget target, SizeI size)
    {
        // An existing texture of the same size is kept; a size change deletes it and allocates
        // anew.
        if (target.SceneCopyTexture != 0 && target.SceneCopyWidth == size.Width
            && target.SceneCopyHeight == size.Height) return;
        if (target.SceneCopyTexture != 0) gl.DeleteTexture(target.SceneCopyTexture);
        target.SceneCopyTexture = gl.GenTexture();
        target.SceneCopyWidth = size.Width;
        target.SceneCopyHeight = size.Height;
        gl.BindTexture(GLEnum.Texture2D, target.SceneCopyTexture);
        // Null data allocates storage only; the contents arrive later through the scene copies.
        gl.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba8, (uint)size.Width,
            (uint)size.Height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, null);
        gl.TexParameter(TextureTarget.Texture2D, GLEnum.TextureMinFilter, (int)GLEnum.LinearMipmapLinear);
        gl.TexParameter(TextureTarget.Texture2D, GLEnum.TextureMagFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, GLEnum.TextureWrapS, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture2D, GLEnum.TextureWrapT, (int)GLEnum.ClampToEdge);
        gl.BindTexture(GLEnum.Texture2D, 0);
    }

}
