/*
 * Builds and caches the OpenGL objects that SkiaModelScene draws with, and works out the camera
 * matrices for each frame. EnsureGpuResources runs once until _gpuReady is cleared: it compiles
 * the main program, looks up its uniform locations, turns every primitive into a vertex array with
 * interleaved buffers and deduplicated textures, then creates the joint, AO, ground, downsample,
 * refinement and shadow resources. The GL work sits between a Skia flush and a Skia context reset,
 * because both Skia and this code drive the same GL context. ComputeCamera produces view and
 * projection matrices from orbit angles and the model bounds, using a custom OpenGL-depth
 * projection. The environment-map helpers keep static caches, so each built-in or custom sky is
 * uploaded at most once.
 */
using System.Numerics;
using OblaRo.Graphics;
using OblaRo.Graphics.Rendering;
using OblaRo.Spatial;
using SkiaSharp;
using Silk.NET.OpenGL;

namespace OblaRo.Media;

public sealed partial class SkiaModelScene : Disposable, IModelScene
{
    /// <summary>
    /// Keeps a depth-stencil texture, plus a framebuffer that has only that attachment, sized to
    /// the viewport so depth can be copied into it and sampled later. Width and height are stored
    /// only after the framebuffer passes its completeness check. So the early return matches only a
    /// complete copy of the right size, and a failed build (sizes reset to 0) is tried again on the
    /// next call.
    /// </summary>
    private static unsafe void EnsureDepthCopy(GL gl, ViewportTarget target, SizeI size)
    {
        if (target.DepthCopyTexture != 0 && target.DepthCopyWidth == size.Width
            && target.DepthCopyHeight == size.Height)
        {
            return;
        }

        // Any size change deletes both objects and builds them again rather than resizing in
        // place; this call is harmless when nothing exists yet.
        DeleteDepthCopy(gl, target);
        target.DepthCopyTexture = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, target.DepthCopyTexture);
        gl.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Depth24Stencil8, (uint)size.Width,
            (uint)size.Height, 0, PixelFormat.DepthStencil, PixelType.UnsignedInt248, null);
        // Nearest filtering keeps depth samples exact; blending neighbouring depths would produce
        // depths that no surface has.
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        // Compare mode 0 makes a sampler return the stored depth value rather than the 0/1 result
        // of a shadow comparison.
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureCompareMode, 0);
        gl.BindTexture(TextureTarget.Texture2D, 0);

        target.DepthCopyFramebuffer = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, target.DepthCopyFramebuffer);
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthStencilAttachment,
            TextureTarget.Texture2D, target.DepthCopyTexture, 0);
        // With no colour attachment, draw and read buffers are set to none so the depth-only
        // framebuffer can report complete.
        var drawBuffer = DrawBufferMode.None;
        gl.DrawBuffers(1, &drawBuffer);
        gl.ReadBuffer(ReadBufferMode.None);
        var status = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        // The viewport's own framebuffer is rebound before the status is examined, so the caller's
        // binding is back in place on both the success and the throw path.
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, target.Framebuffer.FramebufferId);
        if (status != GLEnum.FramebufferComplete)
        {
            // Removes the half-built objects and zeroes the stored size before throwing, leaving
            // the target in the "no copy" state.
            DeleteDepthCopy(gl, target);
            throw new InvalidOperationException($"OpenGL depth-copy framebuffer is incomplete: {status}");
        }

        target.DepthCopyWidth = size.Width;
        target.DepthCopyHeight = size.Height;
    }

    /// <summary>
    /// Handles are zeroed after deletion, so calling this twice never deletes a GL name twice. The
    /// zeroed size also makes the next EnsureDepthCopy rebuild.
    /// </summary>
    private static void DeleteDepthCopy(GL gl, ViewportTarget target)
    {
        if (target.DepthCopyFramebuffer != 0)
        {
            gl.DeleteFramebuffer(target.DepthCopyFramebuffer);
            target.DepthCopyFramebuffer = 0;
        }

        if (target.DepthCopyTexture != 0)
        {
            gl.DeleteTexture(target.DepthCopyTexture);
            target.DepthCopyTexture = 0;
        }

        target.DepthCopyWidth = 0;
        target.DepthCopyHeight = 0;
    }

    /// <summary>
    /// Orbits the camera around the subject. Pitch and yaw, in degrees, give a unit axis from
    /// target to eye, and the eye sits along that axis at a distance that fits SubjectRadius inside
    /// the field of view. Near and far are fitted to the full bounds (Center/Radius) so the whole
    /// scene stays within the depth range.
    /// </summary>
    private (Matrix4x4 View, Matrix4x4 Projection, Vector3 Eye, Vector3 KeyLightDir, float Near, float Far)
        ComputeCamera(ModelCamera camera, SizeI viewportPixels, ModelBounds bounds)
    {
        // Pitch is held inside ±89° so viewAxis never lines up with world up; at ±90° the cross
        // product below would be zero and Normalize would yield NaNs.
        var pitch = Math.Clamp(camera.Pitch, -89f, 89f) * MathF.PI / 180f;
        var yaw = camera.Yaw * MathF.PI / 180f;
        const float fieldOfView = FieldOfViewDegrees * MathF.PI / 180f;
        // Both sides are floored at 1, so a 0×0 viewport gives aspect 1 instead of a division by
        // zero or infinity.
        var aspect = (float)Math.Max(viewportPixels.Width, 1) / Math.Max(viewportPixels.Height, 1);
        // Min(1, aspect) fits the subject to the narrower screen side. For example, a portrait
        // aspect of 0.5 halves the denominator and doubles the distance. The 1.15 adds margin
        // around the subject, and the user's Distance is a multiplier held to 0.005–100.
        var distance = bounds.SubjectRadius / (MathF.Tan(fieldOfView / 2f) * MathF.Min(1f, aspect)) * 1.15f
                       * Math.Clamp(camera.Distance, 0.005f, 100f);
        var viewAxis = new Vector3(MathF.Cos(pitch) * MathF.Sin(yaw), MathF.Sin(pitch), MathF.Cos(pitch) * MathF.Cos(yaw));
        var worldUp = Vector3.UnitY;
        // Cross(worldUp, viewAxis) is perpendicular to world up, so this vector is horizontal.
        // PanX moves the target along it and PanY along "right", each scaled by SubjectRadius so
        // panning feels the same for any model size.
        var viewUp = Vector3.Normalize(Vector3.Cross(worldUp, viewAxis));
        var right = Vector3.Cross(viewAxis, viewUp);
        var target = bounds.SubjectCenter + (camera.PanX * viewUp + camera.PanY * right) * bounds.SubjectRadius;
        var eye = target + viewAxis * distance;
        var view = Matrix4x4.CreateLookAt(eye, target, worldUp);
        var eyeToCenter = Vector3.Distance(eye, bounds.Center);
        // The near plane hugs the front of the bounding sphere. When the eye is inside the sphere,
        // the difference goes to zero or below, and the floor of 0.3% of SubjectRadius keeps near
        // positive.
        var near = MathF.Max(eyeToCenter - bounds.Radius, bounds.SubjectRadius * 0.003f);
        // Far adds 5% beyond the back of the sphere and is at least 16× near, which keeps the
        // depth range from collapsing when the bounds are tiny.
        var far = MathF.Max((eyeToCenter + bounds.Radius) * 1.05f, near * 16f);
        var projection = CreatePerspectiveGl(fieldOfView, aspect, near, far);
        var lightDirection = KeyLightDirection(viewAxis, right, viewUp);
        return (view, projection, eye, lightDirection, near, far);
    }

    /// <summary>
    /// Builds the key light direction from its three axis arguments, using constant elevation and
    /// azimuth angles. Its weights are cos(el)·cos(az) on the first axis, cos(el)·sin(az) on its
    /// third parameter and sin(el) on its second, and the result is normalized.
    /// </summary>
    private static Vector3 KeyLightDirection(Vector3 viewAxis, Vector3 viewUp, Vector3 right)
    {
        const float Elevation = KeyLightElevationDegrees * MathF.PI / 180f;
        const float Azimuth = KeyLightAzimuthDegrees * MathF.PI / 180f;
        return Vector3.Normalize(
            viewAxis * (MathF.Cos(Elevation) * MathF.Cos(Azimuth))
            + right * (MathF.Cos(Elevation) * MathF.Sin(Azimuth))
            + viewUp * MathF.Sin(Elevation));
    }

    /// <summary>
    /// Right-handed perspective for System.Numerics' row-vector layout, mapping view depth to
    /// OpenGL's −1..1 clip range instead of 0..1. Check at z = −near: z' = −near and w = near,
    /// giving −1. At z = −far the result is +1. The −1 in M34 copies −z into w for the perspective
    /// divide.
    /// </summary>
    private static Matrix4x4 CreatePerspectiveGl(float fovY, float aspect, float near, float far)
    {
        var focal = 1f / MathF.Tan(fovY / 2f);
        return new Matrix4x4(focal / aspect, 0, 0, 0,
            0, focal, 0, 0,
            0, 0, (far + near) / (near - far), -1f,
            0, 0, 2f * far * near / (near - far), 0);
    }

    /// <summary>
    /// Builds everything once and then returns at once until _gpuReady is reset. decoded holds
    /// bitmaps that are already decoded and is passed down to texture upload.
    /// </summary>
    private void EnsureGpuResources(IReadOnlyDictionary<byte[], SKBitmap>? decoded = null)
    {
        if (_gpuReady)
        {
            return;
        }

        // Skia's pending GL commands are flushed before raw GL calls start, so the two command
        // streams do not interleave on the shared context.
        GrContext.Flush();
        var gl = GL;
        _program = CompileProgram(gl, _glDevice.GlContext.IsGles);
        _maxAnisotropy = 0;
        // Anisotropy stays 0 when the extension is absent. When present it is capped at 8,
        // whatever higher limit the driver reports.
        if (_glDevice.GlContext.IsExtensionSupported("GL_EXT_texture_filter_anisotropic"))
        {
            var supported = 0f;
            gl.GetFloat(GLEnum.MaxTextureMaxAnisotropy, out supported);
            _maxAnisotropy = Math.Min(8f, supported);
        }
        // A location is −1 when the linked program has no active uniform by that name; GL ignores
        // uniform calls at −1, so shader variants that drop a feature still work.
        _mvpLocation = gl.GetUniformLocation(_program, "uMvp");
        _modelLocation = gl.GetUniformLocation(_program, "uModel");
        _normalMatLocation = gl.GetUniformLocation(_program, "uNormalMat");
        _baseColorLocation = gl.GetUniformLocation(_program, "uBaseColor");
        _hasTextureLocation = gl.GetUniformLocation(_program, "uHasTexture");
        _lightDirLocation = gl.GetUniformLocation(_program, "uLightDir");
        _eyePosLocation = gl.GetUniformLocation(_program, "uEyePos");
        _textureLocation = gl.GetUniformLocation(_program, "uBaseColorTex");
        _alphaModeLocation = gl.GetUniformLocation(_program, "uAlphaMode");
        _alphaCutoffLocation = gl.GetUniformLocation(_program, "uAlphaCutoff");
        _metallicLocation = gl.GetUniformLocation(_program, "uMetallic");
        _roughnessLocation = gl.GetUniformLocation(_program, "uRoughness");
        _hasMrTextureLocation = gl.GetUniformLocation(_program, "uHasMrTexture");
        _mrTextureLocation = gl.GetUniformLocation(_program, "uMrTex");
        _envMapLocation = gl.GetUniformLocation(_program, "uEnvMap");
        _envIrradianceLocation = gl.GetUniformLocation(_program, "uEnvIrradiance");
        _brdfLutLocation = gl.GetUniformLocation(_program, "uBrdfLut");
        _baseUvSetLocation = gl.GetUniformLocation(_program, "uBaseUvSet");
        _baseUvTLocation = gl.GetUniformLocation(_program, "uBaseUvT");
        _mrUvSetLocation = gl.GetUniformLocation(_program, "uMrUvSet");
        _mrUvTLocation = gl.GetUniformLocation(_program, "uMrUvT");
        _emissiveLocation = gl.GetUniformLocation(_program, "uEmissive");
        _hasEmissiveTextureLocation = gl.GetUniformLocation(_program, "uHasEmissiveTex");
        _emissiveTextureLocation = gl.GetUniformLocation(_program, "uEmissiveTex");
        _emissiveUvSetLocation = gl.GetUniformLocation(_program, "uEmissiveUvSet");
        _emissiveUvTLocation = gl.GetUniformLocation(_program, "uEmissiveUvT");
        _clearcoatLocation = gl.GetUniformLocation(_program, "uClearcoat");
        _clearcoatRoughnessLocation = gl.GetUniformLocation(_program, "uClearcoatRoughness");
        _hasCcTextureLocation = gl.GetUniformLocation(_program, "uHasCcTexture");
        _ccTextureLocation = gl.GetUniformLocation(_program, "uCcTex");
        _ccUvSetLocation = gl.GetUniformLocation(_program, "uCcUvSet");
        _ccUvTLocation = gl.GetUniformLocation(_program, "uCcUvT");
        _hasOcclusionLocation = gl.GetUniformLocation(_program, "uHasOcclusion");
        _hasNormalTextureLocation = gl.GetUniformLocation(_program, "uHasNormalTex");
        _normalTextureLocation = gl.GetUniformLocation(_program, "uNormalTex");
        _normalUvSetLocation = gl.GetUniformLocation(_program, "uNormalUvSet");
        _normalUvTLocation = gl.GetUniformLocation(_program, "uNormalUvT");
        _normalScaleLocation = gl.GetUniformLocation(_program, "uNormalScale");
        _hasF0OverrideLocation = gl.GetUniformLocation(_program, "uHasF0Override");
        _f0OverrideLocation = gl.GetUniformLocation(_program, "uF0Override");
        _transmissionLocation = gl.GetUniformLocation(_program, "uTransmission");
        _iorLocation = gl.GetUniformLocation(_program, "uIor");
        _thicknessLocation = gl.GetUniformLocation(_program, "uThickness");
        _sceneTexLocation = gl.GetUniformLocation(_program, "uSceneTex");
        _viewLocation = gl.GetUniformLocation(_program, "uView");
        _projLocation = gl.GetUniformLocation(_program, "uProj");
        _nearFarLocation = gl.GetUniformLocation(_program, "uNearFar");
        _depthTexLocation = gl.GetUniformLocation(_program, "uDepthTex");
        _ssrLocation = gl.GetUniformLocation(_program, "uSsr");
        _ssaoLocation = gl.GetUniformLocation(_program, "uSsao");
        _shadowLocation = gl.GetUniformLocation(_program, "uShadow");
        _shadowMapLocation = gl.GetUniformLocation(_program, "uShadowMap");
        _lightVpLocation = gl.GetUniformLocation(_program, "uLightVp");
        _shadowTexelLocation = gl.GetUniformLocation(_program, "uShadowTexel");
        _shadowBiasLocation = gl.GetUniformLocation(_program, "uShadowBias");
        _aoTexSamplerLocation = gl.GetUniformLocation(_program, "uAoTex");
        _aoScaleLocation = gl.GetUniformLocation(_program, "uAoScale");
        _viewportLocation = gl.GetUniformLocation(_program, "uViewport");
        _depthOnlyLocation = gl.GetUniformLocation(_program, "uDepthOnly");
        _frameLocation = gl.GetUniformLocation(_program, "uFrame");
        _glassPassLocation = gl.GetUniformLocation(_program, "uGlassPass");
        _hasDepthLocation = gl.GetUniformLocation(_program, "uHasDepth");
        _hasSgTextureLocation = gl.GetUniformLocation(_program, "uHasSgTex");
        _sgTextureLocation = gl.GetUniformLocation(_program, "uSgTex");
        _sgUvSetLocation = gl.GetUniformLocation(_program, "uSgUvSet");
        _sgUvTLocation = gl.GetUniformLocation(_program, "uSgUvT");
        _sgGlossinessLocation = gl.GetUniformLocation(_program, "uSgGlossiness");
        _hasTransmissionTextureLocation = gl.GetUniformLocation(_program, "uHasTransmissionTex");
        _transmissionTextureLocation = gl.GetUniformLocation(_program, "uTransmissionTex");
        _transmissionUvSetLocation = gl.GetUniformLocation(_program, "uTransmissionUvSet");
        _transmissionUvTLocation = gl.GetUniformLocation(_program, "uTransmissionUvT");
        _specularFactorLocation = gl.GetUniformLocation(_program, "uSpecularFactor");
        _specularColorLocation = gl.GetUniformLocation(_program, "uSpecularColor");
        _hasSpecularTextureLocation = gl.GetUniformLocation(_program, "uHasSpecularTex");
        _specularTextureLocation = gl.GetUniformLocation(_program, "uSpecularTex");
        _specularUvSetLocation = gl.GetUniformLocation(_program, "uSpecularUvSet");
        _specularUvTLocation = gl.GetUniformLocation(_program, "uSpecularUvT");
        _hasSpecularColorTextureLocation = gl.GetUniformLocation(_program, "uHasSpecularColorTex");
        _specularColorTextureLocation = gl.GetUniformLocation(_program, "uSpecularColorTex");
        _specularColorUvSetLocation = gl.GetUniformLocation(_program, "uSpecularColorUvSet");
        _specularColorUvTLocation = gl.GetUniformLocation(_program, "uSpecularColorUvT");
        _skinnedLocation = gl.GetUniformLocation(_program, "uSkinned");
        _jointTexLocation = gl.GetUniformLocation(_program, "uJointTex");
        _lightCountLocation = gl.GetUniformLocation(_program, "uLightCount");
        // Light uniforms are arrays. The location of element [0] is the one a single glUniform*v
        // call uses to set the whole array.
        _lightColorLocation = gl.GetUniformLocation(_program, "uLightColor[0]");
        _lightPosTypeLocation = gl.GetUniformLocation(_program, "uLightPosType[0]");
        _lightDirWLocation = gl.GetUniformLocation(_program, "uLightDirW[0]");
        _lightSpotLocation = gl.GetUniformLocation(_program, "uLightSpot[0]");

        // The upload map is shared across all primitives, so a texture key that several primitives
        // use is uploaded once and gets one GL texture name.
        _gpuPrimitives = new GpuPrimitive[_primitives.Count];
        var uploaded = new Dictionary<TextureKey, uint>();
        for (var i = 0; i < _primitives.Count; i++)
        {
            _gpuPrimitives[i] = UploadPrimitive(gl, _primitives[i], decoded, uploaded, _maxAnisotropy);
        }

        // The vertex array is unbound before the element buffer. Unbinding the element buffer
        // while a VAO is bound would remove it from that VAO's recorded state.
        gl.BindVertexArray(0);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, 0);
        gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, 0);

        EnsureJointTexture(gl);
        EnsureAoProgram(gl);
        EnsureGroundPrograms(gl);
        // Helper programs are compiled only while their handle is 0, so rebuilding after _gpuReady
        // is cleared keeps programs that already exist.
        if (_boxProgram == 0)
        {
            _boxProgram = GlBoxDownsample.CompileProgram(gl, _glDevice.GlContext.IsGles);
        }
        if (_accumulateProgram == 0)
        {
            _accumulateProgram = GlRefinement.CompileAccumulateProgram(gl, _glDevice.GlContext.IsGles);
            _decodeProgram = GlRefinement.CompileDecodeProgram(gl, _glDevice.GlContext.IsGles);
        }
        // The ground cache is invalidated because the GPU objects it draws with have just been
        // rebuilt.
        _groundCache.Invalidate();
        EnsureShadowMap(gl,
            Switches.Shadow == ModelShadowMode.Off ? MaxSceneCopies
            : ModelShadowMap.SizeFor(_glDevice.GlContext.Backend == GlBackend.Warp));
        _gpuReady = true;
        // Tells Skia that its cached GL state (bound program, textures, buffers, framebuffer) is
        // now stale, since this code changed it directly.
        GrContext.ResetContext();
    }

    /// <summary>
    /// Packs one primitive into an interleaved vertex buffer: 18 floats per vertex, or 26 with
    /// skinning. Layout: position 0–2, normal 3–5, TexCoords 6–7, TexCoords1 8–9, TexCoords2 10–11,
    /// TexCoords3 12–13, colour 14–17, joints 18–21, weights 22–25. An optional stream is used only
    /// when it has at least one entry per vertex. Otherwise it is ignored entirely, and its slots
    /// keep the zeroes the new array starts with.
    /// </summary>
    private unsafe GpuPrimitive UploadPrimitive(GL gl, ModelPrimitiveData primitive, IReadOnlyDictionary<byte[], SKBitmap>? decoded,
        Dictionary<TextureKey, uint> uploaded, float anisotropy)
    {
        var vertexCount = primitive.Positions.Length;
        var hasSecondaryUv = primitive.TexCoords.Length >= vertexCount;
        var hasMaterialUv = primitive.TexCoords1.Length >= vertexCount;
        var hasThirdTexCoord = primitive.TexCoords2 is not null && primitive.TexCoords2.Length >= vertexCount;
        var hasFourthTexCoord = primitive.TexCoords3 is not null && primitive.TexCoords3.Length >= vertexCount;
        var hasColor = primitive.Colors is not null && primitive.Colors.Length >= vertexCount;
        // Skinning needs both the joints and the weights streams to be full length; if either is
        // short, the primitive is uploaded as static.
        var hasSkin = primitive.Joints is not null && primitive.Weights is not null && primitive.Joints.Length >= vertexCount && primitive.Weights.Length >= vertexCount;
        var floatsPerVertex = hasSkin ? 26 : 18;
        var data = new float[vertexCount * floatsPerVertex];
        for (var i = 0; i < vertexCount; i++)
        {
            var o = i * floatsPerVertex;
            var position = primitive.Positions[i];
            // A vertex past the end of Normals gets +Z instead of an out-of-range read.
            var normal = i < primitive.Normals.Length ? primitive.Normals[i] : Vector3.UnitZ;
            data[o] = position.X;
            data[o + 1] = position.Y;
            data[o + 2] = position.Z;
            data[o + 3] = normal.X;
            data[o + 4] = normal.Y;
            data[o + 5] = normal.Z;
            if (hasSecondaryUv)
            {
                var uv = primitive.TexCoords[i];
                data[o + 6] = uv.X;
                data[o + 7] = uv.Y;
            }
            if (hasMaterialUv)
            {
                var uv = primitive.TexCoords1[i];
                data[o + 8] = uv.X;
                data[o + 9] = uv.Y;
            }
            if (hasThirdTexCoord)
            {
                var uv = primitive.TexCoords2![i];
                data[o + 10] = uv.X;
                data[o + 11] = uv.Y;
            }
            if (hasFourthTexCoord)
            {
                var uv = primitive.TexCoords3![i];
                data[o + 12] = uv.X;
                data[o + 13] = uv.Y;
            }
            if (hasColor)
            {
                var color = primitive.Colors![i];
                data[o + 14] = color.X;
                data[o + 15] = color.Y;
                data[o + 16] = color.Z;
                data[o + 17] = color.W;
            }
            else
            {
                // Missing vertex colours default to opaque white, so a shader that multiplies by
                // vertex colour leaves the material unchanged.
                data[o + 14] = 1;
                data[o + 15] = 1;
                data[o + 16] = 1;
                data[o + 17] = 1;
            }

            if (hasSkin)
            {
                var skin = primitive.Joints![i];
                var weight = primitive.Weights![i];
                // Joint indices are stored as floats in the same buffer as the other attributes,
                // since the whole vertex is a single float array.
                data[o + 18] = skin.X; data[o + 19] = skin.Y; data[o + 20] = skin.Z; data[o + 21] = skin.W;
                data[o + 22] = weight.X; data[o + 23] = weight.Y; data[o + 24] = weight.Z; data[o + 25] = weight.W;
            }
        }

        var vertexArray = gl.GenVertexArray();
        gl.BindVertexArray(vertexArray);
        var vertexBuffer = gl.GenBuffer();
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, vertexBuffer);
        fixed (float* buffer = data)
        {
            gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(data.Length * sizeof(float)), buffer, BufferUsageARB.StaticDraw);
        }

        // The index buffer is bound while this vertex array is bound, so the VAO records it and
        // draws need only bind the VAO.
        var indexBuffer = gl.GenBuffer();
        gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, indexBuffer);
        fixed (uint* buffer = primitive.Indices)
        {
            gl.BufferData(BufferTargetARB.ElementArrayBuffer, (nuint)(primitive.Indices.Length * sizeof(uint)), buffer, BufferUsageARB.StaticDraw);
        }
        // Stride is 72 bytes for static vertices and 104 for skinned ones. For example, static
        // vertex 2 starts at byte 144, and its normal is at byte 156.
        var stride = (uint)(floatsPerVertex * sizeof(float));
        gl.EnableVertexAttribArray(0);
        gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, null);
        gl.EnableVertexAttribArray(1);
        // Byte offsets match the float slots above multiplied by 4: normal at 12, the four UV sets
        // at 24/32/40/48, colour at 56, joints at 72, weights at 88.
        gl.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, stride, (void*)12);
        gl.EnableVertexAttribArray(2);
        gl.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, stride, (void*)24);
        gl.EnableVertexAttribArray(3);
        gl.VertexAttribPointer(3, 2, VertexAttribPointerType.Float, false, stride, (void*)32);
        gl.EnableVertexAttribArray(4);
        gl.VertexAttribPointer(4, 2, VertexAttribPointerType.Float, false, stride, (void*)40);
        gl.EnableVertexAttribArray(5);
        gl.VertexAttribPointer(5, 2, VertexAttribPointerType.Float, false, stride, (void*)48);
        gl.EnableVertexAttribArray(6);
        gl.VertexAttribPointer(6, 4, VertexAttribPointerType.Float, false, stride, (void*)56);
        if (hasSkin)
        {
            gl.EnableVertexAttribArray(7);
            gl.VertexAttribPointer(7, 4, VertexAttribPointerType.Float, false, stride, (void*)72);
            gl.EnableVertexAttribArray(8);
            gl.VertexAttribPointer(8, 4, VertexAttribPointerType.Float, false, stride, (void*)88);
        }

        // Textures that hold colour are uploaded with srgb true (base, emissive,
        // specular-glossiness, specular colour). Data textures stay linear. A missing texture is
        // recorded as name 0.
        var texture = primitive.BaseColorTexture is null ? 0 : UploadTexture(gl, primitive.BaseColorTexture, decoded, uploaded, srgb: true, anisotropy);
        var mrTexture = primitive.MetallicRoughnessTexture is null ? 0 : UploadTexture(gl, primitive.MetallicRoughnessTexture, decoded, uploaded, srgb: false, anisotropy);
        var emissiveTexture = primitive.EmissiveTexture is null ? 0 : UploadTexture(gl, primitive.EmissiveTexture, decoded, uploaded, srgb: true, anisotropy);
        var clearcoatTexture = primitive.ClearcoatTexture is null ? 0 : UploadTexture(gl, primitive.ClearcoatTexture, decoded, uploaded, srgb: false, anisotropy);
        var normalTexture = primitive.NormalTexture is null ? 0 : UploadTexture(gl, primitive.NormalTexture, decoded, uploaded, srgb: false, anisotropy);
        var sgTexture = primitive.SpecularGlossinessTexture is null ? 0 : UploadTexture(gl, primitive.SpecularGlossinessTexture, decoded, uploaded, srgb: true, anisotropy);
        var transmissionTexture = primitive.TransmissionTexture is null ? 0 : UploadTexture(gl, primitive.TransmissionTexture, decoded, uploaded, srgb: false, anisotropy);
        var specularTexture = primitive.SpecularTexture is null ? 0 : UploadTexture(gl, primitive.SpecularTexture, decoded, uploaded, srgb: false, anisotropy);
        var specularColorTexture = primitive.SpecularColorTexture is null ? 0 : UploadTexture(gl, primitive.SpecularColorTexture, decoded, uploaded, srgb: true, anisotropy);
        return new GpuPrimitive(vertexArray, vertexBuffer, indexBuffer, (uint)primitive.Indices.Length, texture, mrTexture, emissiveTexture, clearcoatTexture, normalTexture, sgTexture, transmissionTexture, specularTexture, specularColorTexture, hasSkin);
    }

    /// <summary>
    /// Sizes a float RGBA texture to hold the largest skin's joint palette, at 4 texels (one per
    /// matrix row) per joint. For example, 50 joints need 200 texels, which would take 4 rows at a
    /// width of 64. maxRows starts at 1, so a model with no skins still gets a non-empty texture.
    /// </summary>
    private unsafe void EnsureJointTexture(GL gl)
    {
        var maxRows = 1;
        foreach (var skin in _skins)
        {
            maxRows = Math.Max(maxRows, skin.JointNodeIndexes.Length);
        }

        _jointTextureRows = (maxRows * 4 + JointTextureWidth - 1) / JointTextureWidth;
        _jointTexture = gl.GenTexture();
        // The texture is new and holds no data yet, so the remembered palette is cleared and the
        // next UploadJointPalette call always uploads.
        _uploadedPalette = null;
        gl.BindTexture(TextureTarget.Texture2D, _jointTexture);
        gl.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba32f, JointTextureWidth, (uint)_jointTextureRows, 0,
            PixelFormat.Rgba, PixelType.Float, null);
        // Nearest filtering keeps the texel fetches exact, so neighbouring matrix rows are never
        // blended together.
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        gl.BindTexture(TextureTarget.Texture2D, 0);
    }

    /// <summary>
    /// Writes joint matrices into the joint texture, skipping the upload when the palette matches
    /// the last one uploaded.
    /// </summary>
    private unsafe void UploadJointPalette(GL gl, Matrix4x4[] palette)
    {
        if (_uploadedPalette is not null && (ReferenceEquals(_uploadedPalette, palette) || _uploadedPalette.AsSpan().SequenceEqual(palette)))
        {
            return;
        }
        // A clone is kept rather than the caller's array, so changes the caller makes to that
        // array later are still seen as a new palette.
        _uploadedPalette = (Matrix4x4[])palette.Clone();
        // Texels are limited to the texture's capacity; the loop condition also stops before a
        // matrix whose 16 floats would not fit.
        var texels = Math.Min(palette.Length * 4, JointTextureWidth * _jointTextureRows);
        var data = new float[texels * 4];
        for (var index = 0; index < palette.Length && index * 16 + 15 < data.Length; index++)
        {
            var m = palette[index];
            var offset = index * 16;
            // Each matrix row becomes one RGBA texel, M11–M14 first, matching the row order of the
            // layout in EnsureJointTexture.
            data[offset] = m.M11; data[offset + 1] = m.M12; data[offset + 2] = m.M13; data[offset + 3] = m.M14;
            data[offset + 4] = m.M21; data[offset + 5] = m.M22; data[offset + 6] = m.M23; data[offset + 7] = m.M24;
            data[offset + 8] = m.M31; data[offset + 9] = m.M32; data[offset + 10] = m.M33; data[offset + 11] = m.M34;
            data[offset + 12] = m.M41; data[offset + 13] = m.M42; data[offset + 14] = m.M43; data[offset + 15] = m.M44;
        }

        var rows = (texels + JointTextureWidth - 1) / JointTextureWidth;
        // Texture unit 8 is used for the joint texture, and unit 0 is restored afterwards so later
        // binds on the default unit are not affected.
        gl.ActiveTexture(TextureUnit.Texture8);
        gl.BindTexture(TextureTarget.Texture2D, _jointTexture);
        // A single row is uploaded exactly as many texels wide as needed. With several rows, the
        // rectangle must cover full rows, so the data is padded with zeroes. For example, at width
        // 64, 20 joints give 80 texels, 2 rows and 512 floats.
        if (rows == 1)
        {
            fixed (float* buffer = data)
            {
                gl.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, (uint)texels, 1, PixelFormat.Rgba, PixelType.Float, buffer);
            }
        }
        else
        {
            var padded = new float[rows * JointTextureWidth * 4];
            Array.Copy(data, padded, data.Length);
            fixed (float* buffer = padded)
            {
                gl.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, JointTextureWidth, (uint)rows,
                    PixelFormat.Rgba, PixelType.Float, buffer);
            }
        }
        gl.ActiveTexture(TextureUnit.Texture0);
    }

    /// <summary>
    /// Maps an environment to cached textures held in a static array indexed by the enum value.
    /// Values out of range, and Custom, fall back to StudioSoft.
    /// </summary>
    private static EnvironmentTextures ResolveEnvironmentMap(GL gl, ModelEnvironment environment)
    {
        var index = (int)environment;
        if (index < 0 || index >= s_environmentMaps.Length || environment == ModelEnvironment.Custom)
        {
            index = (int)ModelEnvironment.StudioSoft;
        }
        if (!s_environmentMaps[index].IsEmpty)
        {
            return s_environmentMaps[index];
        }
        // A synthesized lighting model when a real sky cannot be located.
        var found = ModelEnvironmentMaps.GetEnvironment((ModelEnvironment)index);
        if (found is null)
        {
            // The synthesized map is built at most once and shared by every index that has no real
            // environment.
            if (s_sharedEnvironmentMap.IsEmpty)
            {
                s_sharedEnvironmentMap = CreateEnvironmentMap(gl);
            }
            s_environmentMaps[index] = s_sharedEnvironmentMap;
        }
        else
        {
            s_environmentMaps[index] = UploadEnvironment(gl, found);
        }
        return s_environmentMaps[index];
    }

    /// <summary>
    /// Custom maps are cached by path, including failed loads, which store the StudioSoft result. A
    /// path that fails is therefore not loaded again on later calls.
    /// </summary>
    private static EnvironmentTextures ResolveCustomEnvironmentMap(GL gl, string path)
    {
        if (s_customEnvironmentMaps.TryGetValue(path, out var cached))
        {
            return cached;
        }
        // A custom map that cannot be loaded falls back to the neutral sky.
        var found = ModelEnvironmentMaps.GetCustomEnvironment(path);
        cached = found is null ? ResolveEnvironmentMap(gl, ModelEnvironment.StudioSoft) : UploadEnvironment(gl, found);
        s_customEnvironmentMaps[path] = cached;
        return cached;
    }

    /// <summary>
    /// Builds the synthesized environment from a generated radiance image in the constant
    /// environment colour, then prefilters it at EnvironmentFaceSize and uploads the result.
    /// </summary>
    private static EnvironmentTextures CreateEnvironmentMap(GL gl)
    {
        var source = RadianceHdrImage.Synthesize(512, EnvironmentFaceSize, EnvironmentColor);
        return UploadEnvironment(gl, EnvironmentPrefilter.Build(source, EnvironmentFaceSize));
    }
}
