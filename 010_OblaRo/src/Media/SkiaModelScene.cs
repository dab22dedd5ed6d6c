/*
 * Builds and renders a loaded 3D model into offscreen GL framebuffers, one cache entry per
 * viewport key, and hands each frame out as a Skia image. The constructor copies the model data,
 * precomputes bind-pose transforms, bounds and per-draw pass lists (sorted blend, additive,
 * reflective opaque), and exposes animation and node summaries. Prepare decodes textures in
 * parallel off-thread, then builds GPU resources on the dispatcher thread. EnsureRendered, called
 * on the dispatcher thread, compares a request with the state recorded for its viewport and
 * re-renders only on a change or pending refinement. Pose, palette and hidden-draw results are
 * memoized for the most recent input and shared across viewports.
 */
using System.Collections.Concurrent;
using System.Numerics;
using OblaRo;
using OblaRo.Spatial;
using OblaRo.Graphics;
using OblaRo.Graphics.Rendering;
using OblaRo.Threading;
using SkiaSharp;
using Silk.NET.OpenGL;

namespace OblaRo.Media;

/// <summary>
/// A <see cref="IModelScene"/> rendered by the OpenGL backend. Owns the compiled
/// programs and geometry.
/// </summary>
public sealed partial class SkiaModelScene : Disposable, IModelScene
{
    private const float FieldOfViewDegrees = 35f;
    private const int MaxLights = 4;

    private readonly IGlRenderDevice _glDevice;

    private readonly IReadOnlyList<ModelPrimitiveData> _primitives;
    private readonly IReadOnlyList<ModelDrawData> _draws;
    private readonly IReadOnlyList<ModelLightData> _lights;
    private readonly IReadOnlyList<ModelNodeData> _nodes;
    private readonly IReadOnlyList<ModelAnimationData> _animations;
    private readonly IReadOnlyList<ModelSkinData> _skins;

    /// <summary>
    /// The rest pose's world matrices, one per draw — a static model's only transforms.
    /// </summary>
    private readonly Matrix4x4[] _bindWorlds;

    /// <summary>
    /// Bind-pose joint palettes, one per draw (null for unskinned ones) —
    /// evaluated once on first use and reused, since an unposed skin never moves.
    /// </summary>
    private Matrix4x4[][] _bindPalettes;

    /// <summary>
    /// Last skinned evaluation, keyed by the pose that produced it — scrubbing an
    /// animation re-evaluates per frame, but other viewports and accumulation passes
    /// showing the same time reuse one result.
    /// </summary>
    private ModelPose? _evaluatedPose;

    private Matrix4x4[] _evaluatedWorlds;
    private Matrix4x4[][] _evaluatedPalettes;

    /// <summary>
    /// Key of the single-entry hidden-draw memo; _hiddenDraws below holds the mask computed for it.
    /// </summary>
    private ModelNodeSet _hiddenDrawsFor;
    private bool[] _hiddenDraws;

    /// <summary>
    /// Hidden-draw mask for a node set, memoized — the hidden nodes don't change
    /// between frames, so an animated model doesn't re-test every draw per
    /// viewport per frame.
    /// </summary>
    internal bool[] ResolveHiddenDraws(ModelNodeSet hidden)
    {
        // An empty node set yields null rather than an all-false mask, so callers treat null as
        // nothing hidden.
        if (hidden.IsEmpty)
            return null;
        // Only the last set asked for is remembered; asking for a different set replaces the memo
        // rather than adding a second entry.
        if (hidden == _hiddenDrawsFor && _hiddenDraws != null)
            return _hiddenDraws;
        // Recomputed only on a memo miss, then stored together with its key so the next call with
        // an equal set returns this same array.
        var result = ModelNodeVisibility.ComputeHiddenDraws(_nodes, _draws, hidden);
        _hiddenDrawsFor = hidden;
        _hiddenDraws = result;
        return result;
    }

    private const int JointTextureWidth = 1024;
    private uint _jointTexture;
    private int _jointTextureRows;
    private Matrix4x4[] _uploadedPalette;

    private readonly Vector3 _center;
    private readonly float _radius;
    private readonly Vector3 _subjectCenter;
    private readonly float _subjectRadius;
    private readonly ModelBounds _bindBounds;
    private readonly int[] _blendDraws;              // sorted draws rendered after the opaque pass
    private readonly Vector3[] _blendDrawLocalCenters; // each blend draw primitive's vertex bounds centre
    private readonly int[] _additiveDraws;           // additive draws
    private readonly bool _hasTransmission;          // scene color must be captured before blends
    private readonly int[] _reflectiveOpaqueDraws;   // reflective opaque draws — re-rendered inside the SSR depth target
    private readonly bool _hasReflective;            // some material reflects — gates the SSR depth pre-pass

    private (Vector3 Min, Vector3 Max)[] _primitiveBoxes = Array.Empty<(Vector3, Vector3)>(); // each primitive's vertex AABB (local space)
    private ModelPassSwitches _switches;

    private readonly IModelRenderOptions _options;

    private uint _groundDepthTexture;
    private uint _groundDepthFramebuffer;
    private uint _groundTextureA;
    private uint _groundTextureB;
    private uint _groundFramebuffer;
    private int _groundSize;
    private uint _groundProgram;
    private uint _groundQuadProgram;
    private uint _boxProgram;
    private uint _accumulateProgram;
    private uint _decodeProgram;
    private bool? _refineEnabled;
    private int _frameLocation;
    private int _aoFrameLocation;
    private int _aoUvToNdcLocation;
    private int? _maxDimension;
    private float _maxAnisotropy;
    private int _groundModeLocation;
    private int _groundTexLocation;
    private int _groundHeightLocation;
    private int _groundRadiusLocation;
    private int _groundStepLocation;
    private int _quadViewProjLocation;
    private int _quadGroundVpLocation;
    private int _quadCornersLocation;
    private int _quadTexLocation;
    private int _quadAlphaLocation;
    private int _quadViewLocation;
    private float _groundFloorY;
    private float _groundHalfExtent;
    private Vector3 _groundCentre;
    private Matrix4x4 _groundViewProjection;
    private uint _shadowTexture;
    private uint _shadowFramebuffer;
    private int _shadowSize;
    private uint _aoProgram;
    private uint _fullscreenVao;
    private int _aoModeLocation;
    private int _aoDepthTexLocation;
    private int _aoTexLocation;
    private int _aoProjLocation;
    private int _aoNearFarLocation;
    private int _aoRadiusLocation;
    private int _aoSizeLocation;
    private int _aoKernelLocation;
    private int _aoNoiseLocation;
    private const int MaxViewportTargets = 8;
    private long _useCounter;
    private const int EnvironmentFaceSize = 256;
    private const int MaxSceneCopies = 16;
    private const int EnvironmentUnit = 1;
    private const int BrdfLutUnit = 12;
    private const int IrradianceUnit = 13;
    private const int DepthUnit = 14;
    private const int AoUnit = 15;
    private const float DefaultGlassThickness = 0.015f;
    private const uint SamplerUnitsUsed = 16u;
    private bool _gpuReady;
    private uint _program;
    private static EnvironmentTextures s_sharedEnvironmentMap;
    private static uint s_brdfLut;
    private int _mvpLocation;
    private int _modelLocation;
    private int _normalMatLocation;
    private int _baseColorLocation;
    private int _hasTextureLocation;
    private int _lightDirLocation;
    private int _eyePosLocation;
    private int _textureLocation;
    private int _alphaModeLocation;
    private int _alphaCutoffLocation;
    private int _metallicLocation;
    private int _roughnessLocation;
    private int _hasMrTextureLocation;
    private int _mrTextureLocation;
    private int _envMapLocation;
    private int _envIrradianceLocation;
    private int _brdfLutLocation;
    private int _baseUvSetLocation;
    private int _baseUvTLocation;
    private int _mrUvSetLocation;
    private int _mrUvTLocation;
    private int _emissiveLocation;
    private int _hasEmissiveTextureLocation;
    private int _emissiveTextureLocation;
    private int _emissiveUvSetLocation;
    private int _emissiveUvTLocation;
    private int _clearcoatLocation;
    private int _clearcoatRoughnessLocation;
    private int _hasCcTextureLocation;
    private int _ccTextureLocation;
    private int _ccUvSetLocation;
    private int _ccUvTLocation;
    private int _hasOcclusionLocation;
    private int _hasNormalTextureLocation;
    private int _normalTextureLocation;
    private int _normalUvSetLocation;
    private int _normalUvTLocation;
    private int _normalScaleLocation;
    private int _hasF0OverrideLocation;
    private int _f0OverrideLocation;
    private int _transmissionLocation;
    private int _iorLocation;
    private int _sceneTexLocation;
    private int _viewLocation;
    private int _projLocation;
    private int _nearFarLocation;
    private int _depthTexLocation;
    private int _ssrLocation;
    private int _thicknessLocation;
    private int _hasDepthLocation;
    private int _glassPassLocation;
    private int _ssaoLocation;
    private int _aoTexSamplerLocation;
    private int _aoScaleLocation;
    private int _depthOnlyLocation;
    private int _viewportLocation;
    private int _shadowLocation;
    private int _shadowMapLocation;
    private int _lightVpLocation;
    private int _shadowTexelLocation;
    private int _shadowBiasLocation;
    private int _hasSgTextureLocation;
    private int _sgTextureLocation;
    private int _sgUvSetLocation;
    private int _sgUvTLocation;
    private int _sgGlossinessLocation;
    private int _hasTransmissionTextureLocation;
    private int _transmissionTextureLocation;
    private int _transmissionUvSetLocation;
    private int _transmissionUvTLocation;
    private int _specularFactorLocation;
    private int _specularColorLocation;
    private int _hasSpecularTextureLocation;
    private int _specularTextureLocation;
    private int _specularUvSetLocation;
    private int _specularUvTLocation;
    private int _hasSpecularColorTextureLocation;
    private int _specularColorTextureLocation;
    private int _specularColorUvSetLocation;
    private int _specularColorUvTLocation;
    private int _lightCountLocation;
    private int _lightColorLocation;
    private int _lightPosTypeLocation;
    private int _lightDirWLocation;
    private int _lightSpotLocation;
    private int _skinnedLocation;
    private int _jointTexLocation;
    private const float KeyLightElevationDegrees = 45f;
    private const float KeyLightAzimuthDegrees = 35f;

    private readonly ModelGroundShadowCache _groundCache = new ModelGroundShadowCache();
    private bool _groundShadow = true;
    private readonly Dictionary<ModelViewportKey, ViewportTarget> _targets = new Dictionary<ModelViewportKey, ViewportTarget>();
    private GpuPrimitive[] _gpuPrimitives = Array.Empty<GpuPrimitive>();
    private readonly List<uint> _materialTextures = new List<uint>();

    /// <summary>
    /// Only primitives, draws and lights are required; nodes, animations and skins default to empty
    /// lists, and subject bounds default to the overall bounds. Every list and mask built here is
    /// indexed by draw index, except the primitive boxes, which follow primitive index.
    /// </summary>
    internal SkiaModelScene(IGlRenderDevice glDevice, IReadOnlyList<ModelPrimitiveData> primitives,
        IReadOnlyList<ModelDrawData> draws, IReadOnlyList<ModelLightData> lights, Vector3 boundsCenter, float boundsRadius,
        Vector3? subjectCenter = null, float? subjectRadius = null, IReadOnlyList<ModelNodeData> nodes = null,
        IReadOnlyList<ModelAnimationData> animations = null, IReadOnlyList<ModelSkinData> skins = null,
        IModelRenderOptions renderOptions = null)
    {
        _glDevice = glDevice;
        _options = renderOptions ?? new ModelRenderOptions();
        _primitives = primitives;
        _draws = draws;
        _lights = lights;
        _nodes = nodes ?? Array.Empty<ModelNodeData>();
        _animations = animations ?? Array.Empty<ModelAnimationData>();
        _skins = skins ?? Array.Empty<ModelSkinData>();

        // Copied out once so a pose-less frame can return these matrices without touching the draw
        // list again.
        _bindWorlds = new Matrix4x4[draws.Count];
        for (int i = 0; i < draws.Count; i++)
            _bindWorlds[i] = draws[i].World;

        // Each info keeps its animation's position in the list, which is the same AnimationIndex a
        // ModelPose later uses to select it; the duration is read as seconds.
        var animationInfos = new ModelAnimationInfo[_animations.Count];
        for (int i = 0; i < animationInfos.Length; i++)
            animationInfos[i] = new ModelAnimationInfo(i, _animations[i].Name, TimeSpan.FromSeconds(_animations[i].Duration));
        Animations = animationInfos;

        // Node infos mirror _nodes one to one, so a node's index here is the index a ModelNodeSet
        // refers to.
        var nodeInfos = new ModelNodeInfo[_nodes.Count];
        for (int i = 0; i < nodeInfos.Length; i++)
        {
            var node = _nodes[i];
            nodeInfos[i] = new ModelNodeInfo(i, node.ParentIndex, node.Name, node.MeshName, node.HasMesh);
        }
        Nodes = nodeInfos;

        _center = boundsCenter;
        _radius = boundsRadius;
        _subjectCenter = subjectCenter ?? boundsCenter;
        _subjectRadius = subjectRadius ?? boundsRadius;
        // One bounds value reused for every frame without an animation or whose animation carries
        // no bounds of its own.
        _bindBounds = new ModelBounds(_center, _radius, _subjectCenter, _subjectRadius);

        _primitiveBoxes = new (Vector3 Min, Vector3 Max)[_primitives.Count];
        for (int i = 0; i < _primitives.Count; i++)
        {
            var min = new Vector3(float.PositiveInfinity);
            var max = new Vector3(float.NegativeInfinity);
            foreach (var position in _primitives[i].Positions)
            {
                min = Vector3.Min(min, position);
                max = Vector3.Max(max, position);
            }
            _primitiveBoxes[i] = _primitives[i].Positions.Length != 0 ? (min, max) : (Vector3.Zero, Vector3.Zero);
        }

        var blend = new List<int>();
        var additive = new List<int>();
        // Additive is tested first, so an additive primitive never lands in the blend list even
        // when it also qualifies as a sorted blend; draws in neither list render as opaque.
        for (int i = 0; i < draws.Count; i++)
        {
            var primitive = primitives[draws[i].PrimitiveIndex];
            if (primitive.Additive)
                additive.Add(i);
            else if (IsSortedBlend(primitive))
                blend.Add(i);
        }
        _blendDraws = blend.ToArray();
        _additiveDraws = additive.ToArray();
        _hasTransmission = primitives.Any(p => p.Transmission > 0f);
        // Reflective opaque draws are those outside both the blend and additive lists whose
        // primitive is glossy, has no transmission and is not additive.
        _reflectiveOpaqueDraws = Enumerable.Range(0, draws.Count)
            .Where(i => !blend.Contains(i) && !additive.Contains(i) && IsReflective(primitives[draws[i].PrimitiveIndex]))
            .ToArray();
        // The SSR pre-pass is needed when any opaque draw or any sorted-blend draw reflects;
        // additive draws are excluded by IsReflective itself.
        _hasReflective = _reflectiveOpaqueDraws.Length != 0
            || blend.Any(i => IsReflective(primitives[draws[i].PrimitiveIndex]));

        // Indexed in parallel with _blendDraws: entry i is the local-space centre of the primitive
        // drawn by _blendDraws[i].
        _blendDrawLocalCenters = new Vector3[_blendDraws.Length];
        for (int i = 0; i < _blendDraws.Length; i++)
        {
            var draw = draws[_blendDraws[i]];
            var positions = primitives[draw.PrimitiveIndex].Positions;
            // With no positions, min stays float.MaxValue and max float.MinValue; their sum is
            // exactly zero, so the centre comes out as the origin.
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            foreach (var position in positions)
            {
                min = Vector3.Min(min, position);
                max = Vector3.Max(max, position);
            }
            _blendDrawLocalCenters[i] = (min + max) / 2f;
        }
    }

    public IReadOnlyList<ModelAnimationInfo> Animations { get; }

    public IReadOnlyList<ModelNodeInfo> Nodes { get; }

    /// <summary>
    /// Resolved once, on first use, from whether the backend is OpenGL ES and from the process
    /// environment variables, then kept for the scene's lifetime.
    /// </summary>
    private ModelPassSwitches Switches => _switches ??= ModelPassSwitches.Resolve(
        _glDevice.GlContext.Backend == OblaRo.Graphics.Rendering.GlBackend.OpenGLES,
        System.Environment.GetEnvironmentVariable);

    /// <summary>
    /// The pass switches the most recent frame resolved against — <c>null</c> until
    /// a frame runs.
    /// </summary>
    internal ModelRenderPasses LastRenderPasses { get; private set; }

    /// <summary>
    /// Monotonic count of actual GL frame renders (cache misses) — the harness's
    /// proof that display Look changes trigger exactly one reshade.
    /// </summary>
    internal int RenderCount { get; private set; }

    /// <summary>
    /// Whether the interactive pass tier is on, from the live switches. False keeps
    /// the high-quality path.
    /// </summary>
    private bool InteractiveTierEnabled => Switches.InteractiveTier;

    /// <summary>
    /// Whether the Look the most recent frame resolved its passes against is
    /// interactive.
    /// </summary>
    public bool CurrentFrameInteractive { get; private set; }

    /// <summary>Whether the Look the calling frame resolves its passes against blooms.</summary>
    public bool CurrentFrameBlooms => _options.Passes.Bloom;

    /// <summary>The most recent frame published: its encode factor and whether it was interactive.</summary>
    internal (int Factor, bool Interactive, int Frame) LastRender { get; private set; }

    /// <summary>
    /// How many framebuffer allocations have run — the harness's proof that
    /// nothing recreates the framebuffer beyond a real size change.
    /// </summary>
    internal int FramebufferAllocations { get; private set; }

    /// <summary>
    /// GL texture names backing material maps (base color, metallic-roughness) —
    /// exposed so headless gates can assert texture-name stability and leak-freedom.
    /// </summary>
    internal IReadOnlyList<uint> MaterialTextures => _materialTextures;

    /// <summary>
    /// Ground chains rendered so far — a headless-gate counter.
    /// </summary>
    internal int GroundChainRenders { get; private set; }

    /// <summary>
    /// Runs in three stages: a cancellation check and environment-map prefetch, a parallel texture
    /// decode, then one dispatcher step that builds GPU resources from the decoded bitmaps. A
    /// disposed or already-prepared scene reports completion at once.
    /// </summary>
    public async Task Prepare(IExecutionStatus status)
    {
        if (IsDisposed || _gpuReady)
        {
            status.PercentComplete = 1f;
            return;
        }

        // Checked before the prefetch so a cancelled prepare does no work at all.
        status.ThrowIfCancellationRequested();
        // Prefetched before the decode fan-out so the per-asset steps that follow
        // keep their reported progress monotonic.
        ModelEnvironmentMaps.Prefetch();

        // Decode every unique texture's bytes off-thread, in parallel, before the
        // one dispatcher step that builds the GL programs and uploads the geometry —
        // so a model asset genuinely shows progress instead of sitting at one state
        // through one long monolithic load.
        byte[][] textures = EnumerateTextures()
            .Select(t => t.Encoded)
            .Distinct() // one decode per file even when several materials share it
            .ToArray();
        // Concurrent because the parallel loop writes from several threads; keys are the encoded
        // arrays, so the GPU step can look a texture up by its own bytes.
        var decoded = new ConcurrentDictionary<byte[], SKBitmap>();
        try
        {
            int done = 0;
            // Passing the status token makes Parallel.ForEach stop scheduling and throw on
            // cancellation; the finally block still runs and disposes the bitmaps already decoded.
            Parallel.ForEach(textures,
                new ParallelOptions { CancellationToken = status.CancellationToken },
                texture =>
                {
                    var bitmap = DecodeRgba(texture);
                    // A texture that fails to decode is simply left out of the dictionary; the
                    // loop keeps going.
                    if (bitmap != null)
                        decoded[texture] = bitmap;
                    // The denominator is one larger than the texture count, so decoding alone tops
                    // out below 100%: with 3 textures progress reaches 3/4 and only the GPU step
                    // completes it.
                    status.SetPercentComplete(Interlocked.Increment(ref done), textures.Length + 1);
                });
            status.ThrowIfCancellationRequested();

            // GL work has to happen on the dispatcher thread; disposal is re-checked there because
            // the scene can be disposed while this method awaits.
            await Dispatcher.InvokeAsync(() =>
            {
                if (!IsDisposed)
                    EnsureGpuResources(decoded);
            });
            // The decoded bitmaps belong to this method and are disposed when it ends, so the GPU
            // step has to take what it needs from them within its call.
            status.PercentComplete = 1f;
        }
        finally
        {
            // A cancelled prepare can still have decodes in flight when its
            // bitmaps are abandoned — dispose whatever completed either way.
            foreach (var bitmap in decoded.Values)
                bitmap.Dispose();
        }
    }

    /// <summary>
    /// Yields a primitive's textures lazily in a fixed order and skips absent ones; a texture
    /// shared by several slots or primitives is yielded once per use.
    /// </summary>
    private IEnumerable<ModelTextureData> EnumerateTextures()
    {
        foreach (var primitive in _primitives)
        {
            if (primitive.BaseColorTexture is { } baseColor)
                yield return baseColor;
            if (primitive.MetallicRoughnessTexture is { } metallicRoughness)
                yield return metallicRoughness;
            if (primitive.EmissiveTexture is { } emissive)
                yield return emissive;
            if (primitive.ClearcoatTexture is { } clearcoat)
                yield return clearcoat;
            if (primitive.NormalTexture is { } normal)
                yield return normal;
            if (primitive.SpecularGlossinessTexture is { } specularGlossiness)
                yield return specularGlossiness;
            if (primitive.TransmissionTexture is { } transmission)
                yield return transmission;
            if (primitive.SpecularTexture is { } specular)
                yield return specular;
            if (primitive.SpecularColorTexture is { } specularColor)
                yield return specularColor;
        }
    }

    internal IReadOnlyList<ModelPrimitiveData> Primitives => _primitives;

    public SKImage EnsureRendered(ModelCamera camera, SizeI viewportPixels, ModelPose? pose = null,
        ModelEnvironment environment = ModelEnvironment.StudioSoft, string customEnvironment = null)
    {
        // Uses the default viewport key and no hidden nodes, so every caller of this overload
        // shares one cached target.
        return EnsureRendered(default, camera, viewportPixels, pose, environment, customEnvironment, default);
    }

    public event EventHandler RefinementRequested;

    /// <summary>
    /// Read once from the OBLARO_GL_REFINE environment variable and cached for the scene's
    /// lifetime.
    /// </summary>
    private bool RefineEnabled => _refineEnabled ??= ModelAccumulation.ParseEnabled(
        System.Environment.GetEnvironmentVariable("OBLARO_GL_REFINE"));

    /// <summary>
    /// Cached after the first query; the limit depends only on whether the backend is OpenGL ES.
    /// </summary>
    private int MaxDimension => _maxDimension ??= ModelRenderSize.MaxDimensionFor(_glDevice.GlContext.Backend == OblaRo.Graphics.Rendering.GlBackend.OpenGLES);

    public bool GroundShadow
    {
        get => _groundShadow;
        set
        {
            // Only a real change invalidates anything: clearing each target's RenderedCamera makes
            // the next EnsureRendered see a camera mismatch and re-render, and resetting
            // refinement restarts accumulation from the first frame.
            if (_groundShadow != value)
            {
                _groundShadow = value;
                foreach (var target in _targets.Values)
                {
                    target.RenderedCamera = null;
                    target.Refinement.Reset();
                }
            }
        }
    }

    /// <summary>
    /// Renders the model from <paramref name="camera"/> into the viewport identified
    /// by <paramref name="viewportKey"/> and returns a snapshot of it. A viewport whose
    /// camera, size, pose, environment, hidden nodes and Look are unchanged returns
    /// its cached frame. Must be called from the dispatcher thread.
    /// </summary>
    public SKImage EnsureRendered(ModelViewportKey viewportKey, ModelCamera camera, SizeI viewportPixels, ModelPose? pose = null,
        ModelEnvironment environment = ModelEnvironment.StudioSoft, string customEnvironment = null,
        ModelNodeSet hiddenNodes = default)
    {
        // Normalizes the environment before it takes part in the cache comparison: a non-Custom
        // environment drops any stray name, and Custom with a null name becomes StudioSoft with a
        // null name.
        if (environment != ModelEnvironment.Custom || customEnvironment == null)
        {
            // A Custom environment without a name falls back to Studio rather
            // than failing the frame.
            customEnvironment = null;
            if (environment == ModelEnvironment.Custom)
                environment = ModelEnvironment.StudioSoft;
        }
        // Checked after normalization but before any shared state such as _targets or GL resources
        // is touched.
        Dispatcher.ThrowIfNotSynchronized();
        if (IsDisposed)
            return null;

        // A new viewport key gets a fresh target; EvictStaleTarget is called first, before the new
        // entry is added.
        if (!_targets.TryGetValue(viewportKey, out var cached))
        {
            EvictStaleTarget();
            cached = new ViewportTarget();
            _targets.Add(viewportKey, cached);
        }
        // _useCounter only grows, so a larger UseStamp marks a more recently used target.
        cached.UseStamp = ++_useCounter;
        int maxDimension = MaxDimension;
        // The render size is capped by the backend's maximum dimension and a factor of at most 2.
        var (fullSize, fullFactor) = ModelRenderSize.RenderSize(viewportPixels, maxDimension, 2);
        bool refine = RefineEnabled;
        bool interactiveTier = InteractiveTierEnabled;
        // A second, display-sized framebuffer is kept when the render uses factor 2, or when
        // refinement or the interactive tier is on; its size is the viewport size at factor 2,
        // otherwise the full render size, both passed through AllocationSize.
        bool kept = fullFactor == 2 || refine || interactiveTier;
        var keptSize = kept
            ? ModelRenderSize.AllocationSize(fullFactor == 2 ? viewportPixels : fullSize, maxDimension)
            : default;

        var allocated = ModelRenderSize.AllocationSize(fullSize, maxDimension);
        // The framebuffers are rebuilt only when one is missing, its allocated size differs, or
        // the presence or size of the display framebuffer no longer matches what this frame needs.
        bool needsRender = cached.Framebuffer == null || cached.Framebuffer.Width != allocated.Width
            || cached.Framebuffer.Height != allocated.Height || kept != (cached.DisplayFramebuffer != null)
            || cached.DisplayFramebuffer is { } existing && (existing.Width != keptSize.Width || existing.Height != keptSize.Height);

        // Look changes are compared separately below, so a Look-only change still counts as
        // unchanged here and will not pick the interactive tier.
        bool unchanged = !needsRender && camera == cached.RenderedCamera && viewportPixels == cached.RenderedViewport
            && pose == cached.RenderedPose && environment == cached.RenderedEnvironment
            && customEnvironment == cached.RenderedCustomEnvironment && hiddenNodes == cached.RenderedHiddenNodes;
        var options = _options.Passes;
        bool looksUnchanged = cached.RenderedLooks == options.RenderLooks;
        // A changed frame on the interactive tier takes the reduced passes, unless
        // its surface is a capture.
        bool interactive = interactiveTier && !unchanged
            && !(viewportKey.Owner is ISkiaRenderTarget { IsCapture: true });
        // Returns the cached frame only when nothing changed, no refinement frame is pending, and
        // the last frame was not interactive.
        if (unchanged && looksUnchanged)
        {
            if (!(refine && cached.Refinement.Pending))
            {
                // A frame rendered interactively is never reused: asked again with the same
                // inputs, unchanged is true, so interactive becomes false and a full-quality frame
                // replaces it.
                if (!cached.Interactive)
                    return Publish(cached);
            }
        }

        if (needsRender)
        {
            RecreateFramebuffer(cached, allocated, kept ? keptSize : null, refine);
        }
        // Pass switches combine the interactive flag, the options' passes and the current
        // GroundShadow setting.
        var resolved = Switches.For(interactive, options, GroundShadow);
        (SizeI RenderSize, int Factor) frameSize = interactive
            ? ModelRenderSize.MovingRenderSize(viewportPixels, maxDimension, resolved.FullResolution, resolved.AntiAliasing)
            : (fullSize, fullFactor);
        // Interactive frames take the moving render size for the resolved resolution and
        // anti-aliasing; still frames take the full size and factor computed above.
        cached.RenderedSize = frameSize.RenderSize;
        cached.Factor = frameSize.Factor;

        // Called with null since the render path has no decoded bitmaps of its own.
        EnsureGpuResources(null);
        var (frameWorlds, framePalettes) = ResolvePose(pose);
        cached.RenderedPoseForGround = pose;
        // Interactive frames use increment 0; still frames ask the refinement state for the next
        // increment, and the flag tells it whether this frame repeats unchanged inputs with
        // refinement on.
        int increment = interactive ? 0 : cached.Refinement.NextFrame(unchanged && looksUnchanged && refine);

        var bounds = ResolveBounds(pose);
        Render(cached, camera, allocated, frameSize.RenderSize, viewportPixels, frameWorlds, framePalettes, bounds, environment, customEnvironment, resolved, increment, ResolveHiddenDraws(hiddenNodes));
        LastRenderPasses = resolved;
        RenderCount++;
        PublishFrame(cached, increment, frameSize.Factor, frameSize.RenderSize, keptSize);
        // An interactive frame resets refinement so the next still frame starts over; a still
        // frame is reported completed to it.
        if (interactive)
            cached.Refinement.Reset();
        else
            cached.Refinement.Completed();
        cached.Interactive = interactive;

        // Recorded only after Render and PublishFrame return, so a frame that throws leaves the
        // old values and the next call renders again.
        cached.RenderedCamera = camera;
        cached.RenderedViewport = viewportPixels;
        cached.RenderedPose = pose;
        cached.RenderedEnvironment = environment;
        cached.RenderedCustomEnvironment = customEnvironment;
        cached.RenderedHiddenNodes = hiddenNodes;
        cached.RenderedLooks = options.RenderLooks;
        LastRender = (frameSize.Factor, interactive, increment);
        // After an interactive frame, or while refinement has frames pending, listeners are asked
        // for another call, which renders the still or next refinement frame.
        if (interactive || (refine && cached.Refinement.Pending))
            RefinementRequested?.Invoke(this, EventArgs.Empty);
        return Publish(cached);
    }

    /// <summary>
    /// The bounds of the posed animation when it carries its own, else the
    /// bind-pose bounds.
    /// </summary>
    internal ModelBounds ResolveBounds(ModelPose? pose)
    {
        // An out-of-range or negative animation index, or an animation without bounds, falls back
        // to the bind-pose bounds.
        if (pose is { } posed && posed.AnimationIndex >= 0 && posed.AnimationIndex < _animations.Count)
            return _animations[posed.AnimationIndex].Bounds ?? _bindBounds;
        return _bindBounds;
    }

    internal Matrix4x4[] ResolveDrawWorlds(ModelPose? pose) => ResolvePose(pose).Worlds;

    internal Matrix4x4[] ResolveJointPalette(ModelPose? pose, int drawIndex) => ResolvePose(pose).Palettes[drawIndex];

    private (Matrix4x4[] Worlds, Matrix4x4[][] Palettes) ResolvePose(ModelPose? pose)
    {
        // No pose, an out-of-range animation index, or a model without nodes all take the bind
        // pose.
        if (pose is not { } posed || posed.AnimationIndex < 0 || posed.AnimationIndex >= _animations.Count || _nodes.Count == 0)
        {
            // The bind palettes come from node worlds evaluated with no animation at time zero,
            // and are computed once and then reused.
            _bindPalettes ??= EvaluatePalettes(ModelPoseEvaluator.EvaluateNodeWorlds(_nodes, null, 0f));
            return (_bindWorlds, _bindPalettes);
        }

        // Single-entry cache: only the last evaluated pose is kept, so alternating between two
        // poses evaluates on every call.
        if (_evaluatedPose == posed && _evaluatedWorlds != null && _evaluatedPalettes != null)
            return (_evaluatedWorlds, _evaluatedPalettes);

        // The pose time goes to the evaluator as float seconds.
        var nodeWorlds = ModelPoseEvaluator.EvaluateNodeWorlds(_nodes, _animations[posed.AnimationIndex], (float)posed.Time.TotalSeconds);
        var worlds = new Matrix4x4[_draws.Count];
        for (int i = 0; i < worlds.Length; i++)
        {
            int node = _draws[i].NodeIndex;
            // A draw whose node index is negative or past the evaluated nodes keeps its static
            // World, so it does not move with the animation.
            worlds[i] = node >= 0 && node < nodeWorlds.Length ? nodeWorlds[node] : _draws[i].World;
        }
        var palettes = EvaluatePalettes(nodeWorlds);
        _evaluatedPose = posed;
        _evaluatedWorlds = worlds;
        _evaluatedPalettes = palettes;
        return (worlds, palettes);
    }

    /// <summary>
    /// Returns one slot per draw and fills only skinned ones; a draw with an out-of-range skin
    /// index or a primitive without joints keeps a null palette.
    /// </summary>
    private Matrix4x4[][] EvaluatePalettes(Matrix4x4[] nodeWorlds)
    {
        var palettes = new Matrix4x4[_draws.Count][];
        for (int i = 0; i < palettes.Length; i++)
        {
            var draw = _draws[i];
            if (draw.SkinIndex >= 0 && draw.SkinIndex < _skins.Count && _primitives[draw.PrimitiveIndex].Joints != null)
                palettes[i] = ModelPoseEvaluator.EvaluateJointMatrices(nodeWorlds, _skins[draw.SkinIndex], draw.NodeIndex);
        }
        return palettes;
    }

    /// <summary>
    /// Transmission alone makes a primitive a sorted blend; a Blend-mode primitive needs alpha
    /// below 0.999 or a glass alpha texture, so Blend with alpha 1.0 and no such texture renders as
    /// opaque.
    /// </summary>
    private static bool IsSortedBlend(ModelPrimitiveData primitive) =>
        primitive.Transmission > 0f
        || (primitive.AlphaMode == ModelAlphaMode.Blend && (primitive.BaseColorFactor.W < 0.999f || primitive.GlassAlphaTexture));

    /// <summary>
    /// Glossy surfaces with transmission or additive blending are excluded, so glass and additive
    /// draws never feed the reflective lists.
    /// </summary>
    private static bool IsReflective(ModelPrimitiveData primitive) =>
        primitive.IsGlossy && primitive.Transmission <= 0f && !primitive.Additive;
}
