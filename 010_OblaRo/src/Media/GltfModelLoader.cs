/*
 * Reads a glTF or GLB file with SharpGLTF and turns one scene into flat, GPU-free lists. Those
 * lists hold unique triangle primitives with their material values and encoded textures, one draw
 * per node instance with its rest-pose world matrix, punctual lights, the node tree split into
 * TRS, animation channels, and skins. LoadModel parses through LoadTolerant, then CollectNode
 * walks the scene depth-first. Animations and skins are resolved only after that walk, because
 * they read the node indexes it records; the bounding spheres come last, from the finished draws.
 * SkiaSharp decodes textures for heuristics that adjust materials, and a separate occlusion
 * texture is folded into the red channel of the metallic-roughness texture. Two static weak tables
 * cache image bytes and occlusion merges per parsed library object.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;

using SharpGLTF.Schema2;

using OblaRo.Threading;
using SkiaSharp;

namespace OblaRo.Media;

/// <summary>
/// Loads glTF 2.0 / GLB models into the GPU-free <see cref="ModelPrimitiveData"/> form.
/// </summary>
/// <remarks>
/// All decode and transform work happens here, so models can load on background threads;
/// <see cref="SkiaModelScene"/> only uploads these buffers to the GPU. Scene traversal: default scene, node
/// matrices propagated top-down, KHR_lights_punctual instances in world space. Textures are extracted encoded.
/// </remarks>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IModelLoader))]
public class GltfModelLoader : IModelLoader
{
  /// <summary>
  /// Resolved only when LoadModel builds the scene, so Probe never creates a render device.
  /// </summary>
  private readonly Lazy<OblaRo.Graphics.Rendering.IGlRenderDevice> _glDevice;
  private readonly IModelRenderOptions _renderOptions;

  /// <summary>
  /// IsGlossy marks a primitive glossy when its effective roughness is at or below this value.
  /// </summary>
  internal const float GlossyRoughness = 0.5f;
  /// <summary>
  /// IsGlassAlpha treats a mapped texture as glass on any mesh when at least this share of sampled
  /// texels has in-between alpha.
  /// </summary>
  internal const float GradientShare = 0.25f;
  /// <summary>
  /// Smaller in-between alpha share that IsGlassAlpha accepts when the mesh is also planar.
  /// </summary>
  internal const float PlanarFadeShare = 0.02f;
  /// <summary>
  /// Compared with the sRGB-encoded brightest base-color channel. A linear 0.01 encodes to about
  /// 0.0998, so channels up to roughly 0.01 linear count as near black.
  /// </summary>
  private const float NearBlackGamma = 0.1f;

  /// <summary>
  /// Keyed by the library's Material instance. The StrongBox lets a null outcome be cached, so a
  /// material whose merge failed is not decoded again while that Material lives.
  /// </summary>
  private static readonly ConditionalWeakTable<Material, StrongBox<ModelTextureData?>> s_occlusionMerges = new();
  /// <summary>
  /// Copy of each image's encoded content, shared by every channel that references the same Image
  /// object.
  /// </summary>
  private static readonly ConditionalWeakTable<Image, byte[]> s_imageBytes = new();

  public GltfModelLoader(Lazy<OblaRo.Graphics.Rendering.IGlRenderDevice> glDevice, IModelRenderOptions renderOptions)
  {
    _glDevice = glDevice;
    _renderOptions = renderOptions;
  }

  /// <inheritdoc />
  public IModelScene LoadModel(string path, int sceneIndex = 0, Threading.IExecutionStatus? status = null)
  {
    // Same load with no mesh filter, so every mesh in the scene is included.
    return LoadModel(path, sceneIndex, null, status);
  }

  /// <inheritdoc />
  public IModelScene LoadModel(string path, int sceneIndex, Func<string, bool>? includeMesh, Threading.IExecutionStatus? status = null)
  {
    // Cancellation is checked once before parsing. Parsing is then reported as the first 30% of
    // progress, and the walk fills the remaining range through LoadProgress.
    status ??= Threading.ExecutionStatus.None;
    status.ThrowIfCancellationRequested();
    var root = LoadTolerant(path);
    status.PercentComplete = 0.3f;

    // Index 0 prefers the file's default scene and falls back to the first scene. Any other index
    // picks a scene by position, so index 0 need not be LogicalScenes[0].
    var scene = sceneIndex == 0
      ? root.DefaultScene ?? root.LogicalScenes.FirstOrDefault()
      : root.LogicalScenes.ElementAtOrDefault(sceneIndex);

    if (scene == null)
    {
      // Reached when the index is out of range or the file declares no scenes.
      throw new InvalidDataException($"Model file has no scene at index {sceneIndex}: {path}");
    }

    // Keyed by the library primitive, so a mesh instanced by several nodes is extracted once and
    // each instance only adds a draw.
    var primitives = new List<ModelPrimitiveData>();
    var primitiveIndexes = new Dictionary<MeshPrimitive, int>();
    var draws = new List<ModelDrawData>();
    var lights = new List<ModelLightData>();
    var nodes = new List<ModelNodeData>();
    // Maps library nodes to their position in the nodes list. Animations and skins look joints and
    // targets up here, which is why they are extracted after the walk.
    var nodeIndexes = new Dictionary<Node, int>();
    var skinIndexes = new Dictionary<Skin, int>();
    var skinList = new List<Skin>();
    // The total counts every primitive of the included meshes, non-triangle ones too, matching
    // Advance being called before the triangle filter in CollectNode.
    var progress = new LoadProgress(status.ToRange(0.3f, 1f), scene.VisualChildren.Sum(n => CountPrimitives(n, includeMesh)));
    foreach (var node in scene.VisualChildren)
    {
      CollectNode(node, -1, nodes, nodeIndexes, skinIndexes, skinList, primitives, primitiveIndexes, draws, lights, includeMesh, progress);
    }

    var animations = ExtractAnimations(root, nodeIndexes);
    IReadOnlyList<ModelSkinData> skins = ExtractSkins(skinList, nodeIndexes);

    // The scene and subject spheres come from the rest-pose draw worlds; animated extents are sampled per animation.
    var (center, radius, subjectCenter, subjectRadius) = ComputeBoundingSpheres(primitives, draws);

    // Zero-length animations keep their null bounds; the others get bounds sampled over their
    // duration.
    for (int index = 0; index < animations.Count; index++)
    {
      if (animations[index].Duration > 0)
      {
        // Records are immutable, so the list slot is replaced with a copy carrying the sampled
        // bounds.
        animations[index] = animations[index] with { Bounds = ComputeAnimationBounds(primitives, draws, nodes, animations[index]) };
      }
    }

    return new SkiaModelScene(_glDevice.Value, primitives, draws, lights, center, radius, subjectCenter, subjectRadius, nodes, animations, skins, _renderOptions);
  }

  /// <summary>
  /// The skeletons with joints resolved to parsed-node indexes.
  /// </summary>
  private static IReadOnlyList<ModelSkinData> ExtractSkins(List<Skin> skins, Dictionary<Node, int> nodeIndexes)
  {
    // Output order matches skinList, whose positions are the skin indexes CollectNode stored in
    // the draws.
    var output = new List<ModelSkinData>(skins.Count);
    foreach (var skin in skins)
    {
      var joints = new int[skin.JointsCount];
      var inverseBinds = new Matrix4x4[skin.JointsCount];
      for (int i = 0; i < joints.Length; i++)
      {
        var (jointNode, inverseBindMatrix) = skin.GetJoint(i);
        // A joint node outside the walked scene tree gets -1.
        joints[i] = nodeIndexes.TryGetValue(jointNode, out var index) ? index : -1;
        inverseBinds[i] = inverseBindMatrix;
      }
      output.Add(new ModelSkinData(joints, inverseBinds));
    }
    return output;
  }

  /// <inheritdoc />
  public ModelInfo Probe(string path)
  {
    // Lighter than LoadModel: no primitives, textures or skins are read. Animations are listed
    // from the whole file, but nodes come only from the default or first scene.
    var root = LoadTolerant(path);

    var animations = new List<ModelAnimationInfo>();
    for (int index = 0; index < root.LogicalAnimations.Count; index++)
    {
      var animation = root.LogicalAnimations[index];
      // The library reports duration in seconds.
      animations.Add(new ModelAnimationInfo(index, animation.Name, TimeSpan.FromSeconds(animation.Duration)));
    }

    var nodes = new List<ModelNodeInfo>();
    var scene = root.DefaultScene ?? root.LogicalScenes.FirstOrDefault();
    if (scene != null)
    {
      foreach (var node in scene.VisualChildren)
      {
        CollectNodeInfo(node, -1, nodes);
      }
    }

    return new ModelInfo(animations, nodes);
  }

  private static void CollectNodeInfo(Node node, int parentIndex, List<ModelNodeInfo> nodes)
  {
    // Pre-order position, the same numbering CollectNode uses for the same scene, so indexes from
    // Probe match a load of scene 0.
    var index = nodes.Count;
    nodes.Add(new ModelNodeInfo(
      index,
      parentIndex,
      NullIfBlank(node.Name),
      NullIfBlank(node.Mesh?.Name),
      node.Mesh != null));
    foreach (var child in node.VisualChildren)
    {
      CollectNodeInfo(child, index, nodes);
    }
  }

  private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

  /// <summary>
  /// The union of the draws' world bounds across nine evenly spaced sample times — animation paths
  /// move things the static pose bounds don't cover.
  /// </summary>
  private static ModelBounds ComputeAnimationBounds(IReadOnlyList<ModelPrimitiveData> primitives, IReadOnlyList<ModelDrawData> draws, IReadOnlyList<ModelNodeData> nodes, ModelAnimationData animation)
  {
    ModelBounds? union = null;
    // Eight intervals give nine samples at t = 0, D/8, …, D. For a 2-second clip that is 0, 0.25,
    // …, 2 seconds.
    const int steps = 8;
    var worlds = new Matrix4x4[draws.Count];
    for (int step = 0; step <= steps; step++)
    {
      var poses = ModelPoseEvaluator.EvaluateNodeWorlds(nodes, animation, (float)animation.Duration * step / steps);
      for (int index = 0; index < worlds.Length; index++)
      {
        int nodeIndex = draws[index].NodeIndex;
        // A draw whose node index falls outside the evaluated poses keeps its rest-pose world.
        worlds[index] = nodeIndex >= 0 && nodeIndex < poses.Length ? poses[nodeIndex] : draws[index].World;
      }
      // Same sphere computation as the rest pose, with the sampled worlds replacing each draw's
      // stored world.
      var (c, r, sc, sr) = ComputeBoundingSpheres(primitives, draws, worlds);
      var bounds = new ModelBounds(c, r, sc, sr);
      union = union == null ? bounds : union.Union(bounds);
    }
    // The loop always runs at least once, so union is set by here.
    return union!;
  }

  private static List<ModelAnimationData> ExtractAnimations(ModelRoot root, Dictionary<Node, int> nodeIndexes)
  {
    var output = new List<ModelAnimationData>();
    foreach (var animation in root.LogicalAnimations)
    {
      var channels = new List<ModelAnimationChannel>();
      foreach (var channel in animation.Channels)
      {
        var target = channel.TargetNode;
        // Channels aimed at nodes outside the walked scene are dropped, since they have no node
        // index.
        if (target == null || !nodeIndexes.TryGetValue(target, out int nodeIndex))
        {
          continue;
        }
        try
        {
          // Only translation, rotation and scale are kept; other target paths, such as morph
          // weights, fall through and are ignored.
          switch (channel.TargetNodePath)
          {
            case PropertyPath.translation:
              // Vectors are widened to Vector4 with w = 0 so every path shares one value type;
              // rotations keep x, y, z, w order.
              channels.Add(ExtractChannel(nodeIndex, ModelAnimationPath.Translation, channel.GetTranslationSampler(), v => new Vector4(v, 0)));
              break;
            case PropertyPath.rotation:
              channels.Add(ExtractChannel(nodeIndex, ModelAnimationPath.Rotation, channel.GetRotationSampler(), q => new Vector4(q.X, q.Y, q.Z, q.W)));
              break;
            case PropertyPath.scale:
              channels.Add(ExtractChannel(nodeIndex, ModelAnimationPath.Scale, channel.GetScaleSampler(), v => new Vector4(v, 0)));
              break;
            default:
              break;
          }
        }
        catch (Exception)
        {
          // One malformed channel (mismatched accessor counts, unsupported encoding) must not fail
          // the whole model load.
        }
      }
      // The animation is kept even when every channel was dropped. Its bounds stay null until
      // LoadModel fills them.
      output.Add(new ModelAnimationData(animation.Name, animation.Duration, channels.ToArray(), null));
    }
    return output;
  }

  private static ModelAnimationChannel ExtractChannel<T>(int nodeIndex, ModelAnimationPath path, IAnimationSampler<T> sampler, Func<T, Vector4> widen)
  {
    if (sampler.InterpolationMode == AnimationInterpolationMode.CUBICSPLINE)
    {
      // Each cubic key carries three values, stored consecutively as in-tangent, value,
      // out-tangent. With 4 keys, values has 12 entries and the value of key k sits at 3k + 1.
      var keys = sampler.GetCubicKeys().ToArray(); // (time, (inTangent, value, outTangent))
      var times = new float[keys.Length];
      var values = new Vector4[keys.Length * 3];
      for (int k = 0; k < keys.Length; k++)
      {
        times[k] = keys[k].Item1;
        values[k * 3] = widen(keys[k].Item2.Item1);
        values[k * 3 + 1] = widen(keys[k].Item2.Item2);
        values[k * 3 + 2] = widen(keys[k].Item2.Item3);
      }
      return new ModelAnimationChannel(nodeIndex, path, ModelInterpolation.CubicSpline, times, values);
    }

    var linear = sampler.GetLinearKeys().ToArray();
    var linearTimes = new float[linear.Length];
    var linearValues = new Vector4[linear.Length];
    for (int k = 0; k < linear.Length; k++)
    {
      linearTimes[k] = linear[k].Item1;
      linearValues[k] = widen(linear[k].Item2);
    }
    // Only STEP is told apart here; any other non-cubic mode is treated as linear.
    var interpolation = sampler.InterpolationMode switch
    {
      AnimationInterpolationMode.STEP => ModelInterpolation.Step,
      _ => ModelInterpolation.Linear
    };
    return new ModelAnimationChannel(nodeIndex, path, interpolation, linearTimes, linearValues);
  }

  /// <summary>
  /// Loads the model, degrading individually malformed content instead of failing the whole load: parse with
  /// fix-up validation first, retrying with validation skipped on failure.
  /// </summary>
  public static ModelRoot LoadTolerant(string path)
  {
    try
    {
      // A first attempt lets the library repair what it can. Any exception triggers a second read
      // with validation skipped, and an exception from that second read propagates to the caller.
      return ModelRoot.Load(path, new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.TryFix });
    }
    catch (Exception)
    {
      return ModelRoot.Load(path, new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.Skip });
    }
  }

  private static int CountPrimitives(Node node, Func<string, bool>? includeMesh)
  {
    int total = 0;
    // Applies the same mesh filter as CollectNode so the progress total matches the Advance calls.
    if (node.Mesh != null && (includeMesh?.Invoke(node.Mesh.Name) ?? true))
    {
      total += node.Mesh.Primitives.Count;
    }
    foreach (var child in node.VisualChildren)
    {
      total += CountPrimitives(child, includeMesh);
    }
    return total;
  }

  private sealed class LoadProgress
  {
    private readonly Threading.IExecutionStatus _status;
    private readonly int _total;
    private int _visited;
    public LoadProgress(Threading.IExecutionStatus status, int total) { _status = status; _total = total; }
    /// <summary>
    /// Called once per primitive, so cancellation is honored during the walk and not only between
    /// phases.
    /// </summary>
    public void Advance()
    {
      _status.ThrowIfCancellationRequested();
      // With a zero total the percentage is left alone, avoiding a division by zero, but
      // cancellation is still checked.
      if (_total > 0) { _status.SetPercentComplete(++_visited, _total); }
    }
  }

  private static void CollectNode(Node node, int parentIndex, List<ModelNodeData> nodes, Dictionary<Node, int> nodeIndexes, Dictionary<Skin, int> skinIndexes, List<Skin> skinList, List<ModelPrimitiveData> primitives, Dictionary<MeshPrimitive, int> primitiveIndexes, List<ModelDrawData> draws, List<ModelLightData> lights, Func<string, bool>? includeMesh = null, LoadProgress? progress = null)
  {
    // The local matrix is split into TRS for animation; a non-decomposable matrix keeps only its translation.
    var trsMatrix = node.LocalMatrix;
    // When decomposition fails, the TRS parts keep only the translation. The full local matrix is
    // still stored beside them.
    if (!Matrix4x4.Decompose(trsMatrix, out var trsScale, out var trsRotation, out var trsTranslation))
    {
      trsScale = Vector3.One;
      trsRotation = Quaternion.Identity;
      trsTranslation = trsMatrix.Translation;
    }

    // Pre-order index: a parent is added before its children, so parentIndex is always lower than
    // the child's index.
    int index = nodes.Count;
    nodes.Add(new ModelNodeData(
      parentIndex,
      trsTranslation,
      trsRotation,
      trsScale,
      trsMatrix,
      NullIfBlank(node.Name),
      NullIfBlank(node.Mesh?.Name),
      node.Mesh != null));
    nodeIndexes[node] = index;

    if (node.PunctualLight is PunctualLight punctual)
    {
      // Lights are placed with the rest-pose world matrix and do not follow animation.
      var worldMatrix = node.WorldMatrix;
      // Type codes are 0 for directional, 1 for point and 2 for anything else. Color is
      // premultiplied by intensity, and direction is local -Z carried into world space.
      lights.Add(new ModelLightData(
        punctual.LightType switch { PunctualLightType.Directional => 0, PunctualLightType.Point => 1, _ => 2 },
        punctual.Color * punctual.Intensity,
        worldMatrix.Translation,
        Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, worldMatrix)),
        punctual.Range,
        MathF.Cos(punctual.InnerConeAngle),
        MathF.Cos(punctual.OuterConeAngle)));
    }

    if (node.Mesh is Mesh mesh)
    {
      if (includeMesh?.Invoke(mesh.Name) ?? true)
      {
        int skinIndex = -1;
        var skin = node.Skin;
        // A skin used by several nodes gets one index. TryGetValue zeroes skinIndex on a miss, and
        // the following lines overwrite it.
        if (skin != null && !skinIndexes.TryGetValue(skin, out skinIndex))
        {
          skinIndex = skinList.Count;
          skinList.Add(skin);
          skinIndexes.Add(skin, skinIndex);
        }
        foreach (var primitive in mesh.Primitives)
        {
          // Advanced before the triangle filter so skipped primitives still count toward the total
          // from CountPrimitives.
          progress?.Advance();
          // Points, lines, strips and fans are skipped without a draw.
          if (primitive.DrawPrimitiveType != PrimitiveType.TRIANGLES)
          {
            continue;
          }
          if (!primitiveIndexes.TryGetValue(primitive, out var primitiveIndex))
          {
            var data = ExtractPrimitive(primitive, mesh.Name);
            // A primitive that yields no data gets no draw for this node.
            if (data == null) { continue; }
            primitiveIndex = primitives.Count;
            primitives.Add(data);
            primitiveIndexes.Add(primitive, primitiveIndex);
          }
          // Draws from primitives without joint data get -1 even when the node has a skin, so they
          // render rigid.
          draws.Add(new ModelDrawData(primitiveIndex, node.WorldMatrix, index, primitives[primitiveIndex].Joints != null ? skinIndex : -1));
        }
      }
    }

    foreach (var child in node.VisualChildren)
    {
      CollectNode(child, index, nodes, nodeIndexes, skinIndexes, skinList, primitives, primitiveIndexes, draws, lights, includeMesh, progress);
    }
  }

  private static ModelPrimitiveData? ExtractPrimitive(MeshPrimitive primitive, string? meshName = null)
  {
    // Without POSITION data there is nothing to draw, so the primitive is dropped.
    var positionsAccessor = primitive.GetVertexAccessor("POSITION");
    if (positionsAccessor == null)
    {
      return null;
    }
    var positions = positionsAccessor.AsVector3Array().ToArray();
    if (positions.Length == 0)
    {
      return null;
    }

    // Non-indexed primitives get sequential indices 0..n-1, read as a plain triangle list.
    var indices = primitive.IndexAccessor?.AsIndicesArray().ToArray()
      ?? Enumerable.Range(0, positions.Length).Select(i => (uint)i).ToArray();
    // Fewer than three indices cannot form a triangle.
    if (indices.Length < 3)
    {
      return null;
    }
    var normals = primitive.GetVertexAccessor("NORMAL")?.AsVector3Array().ToArray()
      ?? GenerateSmoothNormals(positions, indices);
    // Degenerate normals (NaN or zero length) fall back to generated smooth normals.
    SanitizeNormals(normals, positions, indices);
    // The first two UV sets default to empty arrays, while sets 2 and 3 stay null when absent.
    var texCoords = primitive.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array().ToArray() ?? [];
    var texCoords1 = primitive.GetVertexAccessor("TEXCOORD_1")?.AsVector2Array().ToArray() ?? [];
    var texCoords2 = primitive.GetVertexAccessor("TEXCOORD_2")?.AsVector2Array().ToArray();
    var texCoords3 = primitive.GetVertexAccessor("TEXCOORD_3")?.AsVector2Array().ToArray();
    var colors = primitive.GetVertexAccessor("COLOR_0")?.AsColorArray(1f).ToArray() ?? [];

    // These defaults apply when there is no material or a channel is missing. Metallic and
    // roughness switch to 1 and 1 only when a MetallicRoughness channel exists.
    Vector4 baseColor = Vector4.One;
    ModelTextureData? baseColorTexture = null;
    bool doubleSided = false;
    ModelAlphaMode alphaMode = ModelAlphaMode.Opaque;
    float alphaCutoff = 0.5f;
    float clearcoat = 0;
    float clearcoatRoughness = 0;
    ModelTextureData? clearcoatTexture = null;
    float metallic = 0.0f;
    float roughness = 0.9f;
    ModelTextureData? metallicRoughness = null;
    Texture? occlusionSource = null;
    bool occlusionMerged = false;
    ModelTextureData? normalTexture = null;
    float normalScale = 1;
    Vector3? specularFactor = null;
    ModelTextureData? specularGlossinessTexture = null;
    float glossiness = 1;
    float transmission = 0;
    ModelTextureData? transmissionTexture = null;
    float ior = 1.5f;
    float? thickness = null;
    float specularScale = 1;
    Vector3? specularColor = null;
    ModelTextureData? specularTexture = null;
    ModelTextureData? specularColorTexture = null;
    Vector3 emission = Vector3.Zero;
    ModelTextureData? emissiveTexture = null;
    try
    {
      var material = primitive.Material;
      if (material != null)
      {
        doubleSided = material.DoubleSided;
        alphaMode = material.Alpha switch
        {
          AlphaMode.MASK => ModelAlphaMode.Mask,
          AlphaMode.BLEND => ModelAlphaMode.Blend,
          _ => ModelAlphaMode.Opaque,
        };
        alphaCutoff = material.AlphaCutoff;
        // BaseColor takes precedence; the Diffuse fallback is read only when BaseColor is absent.
        if (material.FindChannel("BaseColor") is MaterialChannel baseColorChannel)
        {
          baseColor = baseColorChannel.Color;
          baseColorTexture = ExtractTexture(baseColorChannel);
        }
        else if (material.FindChannel("Diffuse") is MaterialChannel diffuseChannel)
        {
          // KHR_materials_pbrSpecularGlossiness fallback.
          baseColorTexture = ExtractTexture(diffuseChannel);
          baseColor = diffuseChannel.Color;
          var specular = Vector3.One;
          if (material.FindChannel("SpecularGlossiness") is MaterialChannel specularGlossinessChannel)
          {
            foreach (var param in specularGlossinessChannel.Parameters)
            {
              if (param.Name == "GlossinessFactor" && param.Value is float glossinessFactor)
              {
                // Glossiness is inverted into roughness, so a factor of 0.8 gives roughness 0.2,
                // and the raw factor is kept too.
                roughness = 1 - glossinessFactor;
                glossiness = glossinessFactor;
              }
              else if (param.Name == "SpecularFactor" && param.Value is Vector3 specularVector)
              {
                specular = specularVector;
              }
            }
            specularGlossinessTexture = ExtractTexture(specularGlossinessChannel);
          }
          metallic = 0;
          specularFactor = specular;
        }
        // This runs after the Diffuse branch. If a material has both channels, these metallic and
        // roughness values win.
        if (material.FindChannel("MetallicRoughness") is MaterialChannel pbr)
        {
          metallic = 1;
          roughness = 1;
          foreach (var param in pbr.Parameters)
          {
            if (param.Value is not float v) continue;
            if (param.Name == "MetallicFactor") metallic = v;
            else if (param.Name == "RoughnessFactor") roughness = v;
          }
          metallicRoughness = ExtractTexture(pbr);
          // Remembered so an occlusion channel that points at the same packed texture can be
          // recognized.
          occlusionSource = pbr.Texture;
        }
        if (material.FindChannel("Occlusion") is MaterialChannel occlusionChannel)
        {
          // The occlusion shares the packed texture, so it is taken as already present in the red
          // channel and nothing is merged.
          if (metallicRoughness != null && occlusionChannel.Texture == occlusionSource)
          {
            occlusionMerged = true;
          }
          else
          {
            // A separate occlusion texture is merged into the packed metallic-roughness texture so the
            // single-texture pipeline still honors it.
            var merged = MergedOcclusion(material, occlusionChannel, metallicRoughness);
            if (merged != null)
            {
              metallicRoughness = merged;
              occlusionMerged = true;
            }
          }
        }
        if (material.FindChannel("Normal") is MaterialChannel normalChannel)
        {
          normalTexture = ExtractTexture(normalChannel);
          foreach (var param in normalChannel.Parameters)
          {
            if (param.Name == "NormalScale" && param.Value is float scale)
            {
              normalScale = scale;
            }
          }
        }
        if (material.FindChannel("Transmission") is MaterialChannel transmissionChannel)
        {
          foreach (var param in transmissionChannel.Parameters)
          {
            if (param.Name == "TransmissionFactor" && param.Value is float transmissionFactor)
            {
              transmission = transmissionFactor;
            }
          }
          transmissionTexture = ExtractTexture(transmissionChannel);
          // Index of refraction is read only for transmissive materials; otherwise the 1.5 default
          // stays.
          ior = material.IndexOfRefraction;
          if (material.FindChannel("VolumeThickness") is MaterialChannel thicknessChannel)
          {
            foreach (var param in thicknessChannel.Parameters)
            {
              // Only a positive thickness is kept; otherwise thickness stays null.
              if (param.Name == "ThicknessFactor" && param.Value is float v && v > 0) { thickness = v; }
            }
          }
          // Near-black untextured transmissive materials render as solid instead of glass.
          if (transmission > 0 && baseColorTexture == null
            && ToGamma(MathF.Max(baseColor.X, MathF.Max(baseColor.Y, baseColor.Z))) < NearBlackGamma)
          {
            transmission = 0;
          }
        }
        // Dark, smooth, untextured opaque materials named as glass are treated as clear transmission.
        if (transmission <= 0 && alphaMode == ModelAlphaMode.Opaque && baseColorTexture == null
          && metallic < 0.2f && roughness < 0.3f
          && ToGamma(MathF.Max(baseColor.X, MathF.Max(baseColor.Y, baseColor.Z))) < NearBlackGamma)
        {
          // Needs all of the conditions above plus a material name containing "glass" in any case.
          // A black, roughness 0.1, opaque material called DarkGlass becomes fully transmissive
          // with a light grey tint.
          if (material.Name?.Contains("glass", StringComparison.OrdinalIgnoreCase) ?? false)
          {
            transmission = 1;
            baseColor = new Vector4(0.92f, 0.92f, 0.92f, 1f);
          }
        }
        if (material.FindChannel("SpecularFactor") is MaterialChannel extSpecular)
        {
          foreach (var param in extSpecular.Parameters)
          {
            // Scalar strength of the specular extension, separate from the spec-gloss
            // SpecularFactor color read earlier.
            if (param.Name == "SpecularFactor" && param.Value is float v) specularScale = v;
          }
          specularTexture = ExtractTexture(extSpecular);
        }
        if (material.FindChannel("SpecularColor") is MaterialChannel specColorChannel)
        {
          foreach (var param in specColorChannel.Parameters)
          {
            if (param.Name == "RGB" && param.Value is Vector3 rgb) specularColor = rgb;
          }
          specularColorTexture = ExtractTexture(specColorChannel);
        }
        if (material.FindChannel("ClearCoat") is MaterialChannel clearcoatChannel)
        {
          foreach (var param in clearcoatChannel.Parameters)
          {
            if (param.Name == "ClearCoatFactor" && param.Value is float cc) clearcoat = cc;
          }
          clearcoatTexture = ExtractTexture(clearcoatChannel);
        }
        if (material.FindChannel("ClearCoatRoughness") is MaterialChannel clearcoatRoughnessChannel)
        {
          foreach (var param in clearcoatRoughnessChannel.Parameters)
          {
            // The clearcoat roughness channel reports its value under the parameter name
            // RoughnessFactor.
            if (param.Name == "RoughnessFactor" && param.Value is float cr) clearcoatRoughness = cr;
          }
        }
        if (material.FindChannel("Emissive") is MaterialChannel emissiveChannel)
        {
          float strength = 1;
          foreach (var param in emissiveChannel.Parameters)
          {
            if (param.Name == "EmissiveStrength" && param.Value is float v)
            {
              strength = v; // KHR_materials_emissive_strength can exceed 1.0
            }
          }
          // Strength multiplies the color, so color (1, 0.5, 0) with strength 4 gives emission (4,
          // 2, 0).
          emission = new Vector3(emissiveChannel.Color.X, emissiveChannel.Color.Y, emissiveChannel.Color.Z) * strength;
          emissiveTexture = ExtractTexture(emissiveChannel);
          // Channel-packed masks carry no glow content, so they must not make the material emissive.
          if (emissiveTexture != null && IsChannelPackedMask(emissiveTexture.Encoded))
          {
            emissiveTexture = null;
            emission = Vector3.Zero;
          }
        }
      }
    }
    catch (Exception)
    {
      // A malformed material keeps the values read so far.
    }

    bool presence = false;
    // Checked only for blended materials whose alpha factor is fully opaque, where any
    // translucency must come from the texture.
    if (alphaMode == ModelAlphaMode.Blend && baseColor.W >= 0.999f && baseColorTexture != null)
    {
      presence = IsGlassAlpha(baseColorTexture, texCoords, texCoords1, indices, positions);
    }

    bool glowing = false;
    if (alphaMode == ModelAlphaMode.Opaque && baseColorTexture != null)
    {
      // Checked only for opaque textured primitives whose mesh or material name contains "glow";
      // the texture must then also pass IsGlowAtlas.
      if (meshName?.Contains("glow", StringComparison.OrdinalIgnoreCase) == true
        || primitive.Material?.Name?.Contains("glow", StringComparison.OrdinalIgnoreCase) == true)
      {
        glowing = IsGlowAtlas(baseColorTexture.Encoded);
      }
    }

    Vector4[]? joints = null;
    Vector4[]? weights = null;
    try
    {
      var jointValues = primitive.GetVertexAccessor("JOINTS_0")?.AsVector4Array().ToArray();
      var weightValues = primitive.GetVertexAccessor("WEIGHTS_0")?.AsVector4Array().ToArray();
      // Skinning is used only when both accessors exist and cover every vertex; otherwise the
      // primitive stays rigid.
      if (jointValues != null && weightValues != null && jointValues.Length >= positions.Length && weightValues.Length >= positions.Length)
      {
        joints = jointValues;
        weights = weightValues;
      }
    }
    catch (Exception)
    {
      // Unreadable skinning accessors leave the primitive rigid.
    }

    // Computed last because it needs the final roughness and texture. If the texture is a white
    // target that only received merged occlusion, its green is 255 and roughness passes through
    // unscaled.
    bool glossy = IsGlossy(roughness, metallicRoughness, clearcoat, texCoords, texCoords1, indices);

    return new ModelPrimitiveData(
      positions,
      normals,
      texCoords,
      texCoords1,
      indices,
      baseColor,
      baseColorTexture,
      doubleSided,
      alphaMode,
      alphaCutoff,
      metallic,
      roughness,
      metallicRoughness,
      emission,
      emissiveTexture,
      colors,
      clearcoat,
      clearcoatRoughness,
      clearcoatTexture,
      glowing,
      occlusionMerged,
      normalTexture,
      normalScale,
      specularFactor,
      transmission,
      ior,
      presence,
      specularGlossinessTexture,
      glossiness,
      joints,
      weights,
      transmissionTexture,
      texCoords2,
      texCoords3,
      specularScale,
      specularColor,
      specularTexture,
      specularColorTexture,
      glossy,
      thickness);
  }

  /// <summary>
  /// Whether the alpha of the texels the mesh maps reads like glass: mostly in-between alpha, or a smaller
  /// share of in-between alpha on a planar mesh.
  /// </summary>
  internal static bool IsGlassAlpha(ModelTextureData texture, Vector2[] texCoords, Vector2[] texCoords1, uint[] indices, Vector3[] positions)
  {
    try
    {
      // Any decode or sampling failure makes the test false through the catch below.
      using var bitmap = SKBitmap.Decode(texture.Encoded);
      if (bitmap == null) { return false; }
      int zero = 0, full = 0, total = 0;
      // Alpha under 8 counts as transparent, over 247 as opaque, and everything between as
      // partial.
      void Measure(byte alpha) { if (alpha < 8) { zero++; } else if (alpha > 247) { full++; } total++; }
      // UV set 1 selects TEXCOORD_1; any other set index falls back to TEXCOORD_0.
      var uvs = texture.UvSet == 1 ? texCoords1 : texCoords;
      if (uvs.Length > 0)
      {
        ForEachMappedTexel(bitmap, texture, uvs, indices, c => Measure(c.Alpha));
      }
      else
      {
        // With no UVs, the whole image is sampled on a grid of about 64 by 64. A 1024-pixel-wide
        // image uses a stride of 16.
        int strideX = Math.Max(1, bitmap.Width / 64), strideY = Math.Max(1, bitmap.Height / 64);
        for (int y = 0; y < bitmap.Height; y += strideY)
          for (int x = 0; x < bitmap.Width; x += strideX)
            Measure(bitmap.GetPixel(x, y).Alpha);
      }
      if (total == 0) { return false; }
      int partial = total - zero - full;
      // && binds tighter than ||, so there are three alternatives. For 1000 samples with 30
      // transparent and 40 opaque, the first alternative already holds.
      return zero < total * 0.05f && full < total * 0.05f
        || partial >= total * GradientShare
        || (partial >= total * PlanarFadeShare && IsPlanar(positions, indices));
    }
    catch { return false; }
  }

  private static void ForEachMappedTexel(SKBitmap bitmap, ModelTextureData texture, Vector2[] uvs, uint[] indices, Action<SKColor> visit)
  {
    void SampleUv(Vector2 uv)
    {
      // The texture's UV transform is applied before wrapping, so a sample lands where the
      // renderer would read.
      var p = Vector2.Transform(uv, texture.UvTransform);
      // Keeps only the fractional part: 1.25 becomes 0.25 and -0.25 becomes 0.75.
      float u = p.X - MathF.Floor(p.X), v = p.Y - MathF.Floor(p.Y); // WRAP (KHR_texture_transform may push UVs past 0..1)
      int px = Math.Clamp((int)(u * bitmap.Width), 0, bitmap.Width - 1);
      int py = Math.Clamp((int)(v * bitmap.Height), 0, bitmap.Height - 1);
      visit(bitmap.GetPixel(px, py));
    }
    // Triangles with any index past the UV array are skipped.
    for (int i = 0; i + 2 < indices.Length; i += 3)
    {
      if (indices[i] >= uvs.Length || indices[i + 1] >= uvs.Length || indices[i + 2] >= uvs.Length) { continue; }
      var a = uvs[indices[i]];
      var b = uvs[indices[i + 1]];
      var c = uvs[indices[i + 2]];
      // Sample density grows with the triangle's UV area A as ceil(sqrt(512·A)), clamped to 1..16.
      // A of 0.5 gives 16, A of 0.01 gives 3, and tiny triangles give 1.
      int steps = Math.Clamp((int)MathF.Ceiling(MathF.Sqrt(MathF.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) / 2 * 512f)), 1, 16);
      // A tiny triangle is sampled at its three corners and its centroid.
      if (steps == 1)
      {
        SampleUv(a);
        SampleUv(b);
        SampleUv(c);
        SampleUv((a + b + c) / 3);
      }
      else
      {
        // Barycentric grid over the triangle with j + k ≤ steps, giving (steps+1)(steps+2)/2
        // samples: 10 for 3 steps and 153 for 16.
        for (int j = 0; j <= steps; j++)
          for (int k = 0; k + j <= steps; k++)
            SampleUv(a + (b - a) * (j / (float)steps) + (c - a) * (k / (float)steps));
      }
    }
  }

  internal static bool IsGlossy(float roughnessFactor, ModelTextureData? metallicRoughness, float clearcoat, Vector2[] texCoords, Vector2[] texCoords1, uint[] indices)
  {
    // Any clearcoat makes the primitive glossy regardless of roughness.
    return clearcoat > 0 || EffectiveRoughness(roughnessFactor, metallicRoughness, texCoords, texCoords1, indices) <= GlossyRoughness;
  }

  /// <summary>
  /// The roughness factor scaled by the mean roughness (green channel) of the texels the mesh maps.
  /// </summary>
  internal static float EffectiveRoughness(float roughnessFactor, ModelTextureData? metallicRoughness, Vector2[] texCoords, Vector2[] texCoords1, uint[] indices)
  {
    if (metallicRoughness == null)
    {
      return roughnessFactor;
    }
    try
    {
      using var bitmap = SKBitmap.Decode(metallicRoughness.Encoded);
      var uvs = metallicRoughness.UvSet == 1 ? texCoords1 : texCoords;
      // With no readable image or no UVs for the texture's set, the plain factor is returned.
      if (bitmap == null || uvs.Length == 0)
      {
        return roughnessFactor;
      }
      double sum = 0;
      int count = 0;
      ForEachMappedTexel(bitmap, metallicRoughness, uvs, indices, c =>
      {
        // Green holds roughness in the packed layout, normalized to 0..1.
        sum += c.Green / 255d;
        count++;
      });
      // A factor of 0.8 and a mean green of 0.5 give 0.4, which IsGlossy treats as glossy.
      return count == 0 ? roughnessFactor : roughnessFactor * (float)(sum / count);
    }
    catch
    {
      return roughnessFactor;
    }
  }

  internal static bool IsPlanar(Vector3[] positions, uint[] indices)
  {
    Vector3? reference = null;
    for (int i = 0; i + 2 < indices.Length; i += 3)
    {
      // Any out-of-range index makes the mesh count as non-planar.
      if (indices[i] >= positions.Length || indices[i + 1] >= positions.Length || indices[i + 2] >= positions.Length)
      {
        return false;
      }
      var origin = positions[indices[i]];
      var normal = Vector3.Cross(positions[indices[i + 1]] - origin, positions[indices[i + 2]] - origin);
      // Near-zero-area triangles carry no usable normal and are ignored.
      if (normal.LengthSquared() < 1e-12f)
      {
        continue;
      }
      normal = Vector3.Normalize(normal);
      if (reference == null)
      {
        reference = normal;
      }
      else if (MathF.Abs(Vector3.Dot(normal, reference.Value)) < 0.9994f)
      {
        return false;
      }
    }
    // A mesh with only degenerate triangles is not planar.
    return reference.HasValue;
  }

  private static float ToGamma(float linear)
  {
    // sRGB encoding: a linear 0.002 is scaled to about 0.026, while 0.5 goes through the power
    // curve to about 0.735.
    return linear <= 0.0031308f ? linear * 12.92f : 1.055f * MathF.Pow(linear, 1 / 2.4f) - 0.055f;
  }

  /// <summary>
  /// Whether the image's bright texels each carry one dominant color channel, spread over at least two channels.
  /// </summary>
  private static bool IsChannelPackedMask(byte[] encoded)
  {
    try
    {
      using var bitmap = SKBitmap.Decode(encoded);
      if (bitmap == null) { return false; }
      int bright = 0, packed = 0;
      var channels = new bool[3];
      int strideX = Math.Max(1, bitmap.Width / 64), strideY = Math.Max(1, bitmap.Height / 64);
      for (int y = 0; y < bitmap.Height; y += strideY)
      {
        for (int x = 0; x < bitmap.Width; x += strideX)
        {
          var pixel = bitmap.GetPixel(x, y);
          int r = pixel.Red, g = pixel.Green, b = pixel.Blue;
          int max = Math.Max(r, Math.Max(g, b));
          // Dark texels, with all channels under 64, are left out of both counts.
          if (max < 64) { continue; }
          bright++;
          // Sum minus max minus min leaves the middle channel value.
          int middle = r + g + b - max - Math.Min(r, Math.Min(g, b));
          // One channel dominates when the second-strongest is at most 30% of it. For (200, 50,
          // 10) the middle is 50 against a limit of 60, so the texel is packed and red.
          if (middle <= max * 0.3f)
          {
            packed++;
            // Ties go to red, then green.
            channels[max == r ? 0 : max == g ? 1 : 2] = true;
          }
        }
      }
      int channelCount = (channels[0] ? 1 : 0) + (channels[1] ? 1 : 0) + (channels[2] ? 1 : 0);
      // At least 80% of bright texels must be single-channel, and at least two channels must
      // dominate somewhere. An all-red image therefore fails.
      return bright > 0 && packed >= bright * 0.8f && channelCount >= 2;
    }
    catch { return false; }
  }

  /// <summary>
  /// Whether the image is a mostly dark atlas with some bright content.
  /// </summary>
  private static bool IsGlowAtlas(byte[] encoded)
  {
    try
    {
      using var bitmap = SKBitmap.Decode(encoded);
      if (bitmap == null) { return false; }
      int dark = 0, bright = 0, total = 0;
      int strideX = Math.Max(1, bitmap.Width / 64), strideY = Math.Max(1, bitmap.Height / 64);
      for (int y = 0; y < bitmap.Height; y += strideY)
      {
        for (int x = 0; x < bitmap.Width; x += strideX)
        {
          var pixel = bitmap.GetPixel(x, y);
          // Integer-weighted luminance scaled to 0..1: white gives 2550/2550 = 1, and pure green
          // gives 1530/2550 = 0.6.
          float luminance = (pixel.Red * 3 + pixel.Green * 6 + pixel.Blue) / 2550f;
          if (luminance < 0.09f) { dark++; }
          else if (luminance > 0.6f) { bright++; }
          total++;
        }
      }
      // At least 35% of samples must be dark and at least one must be bright.
      return dark >= total * 0.35f && bright > 0;
    }
    catch { return false; }
  }

  private static ModelTextureData? MergedOcclusion(Material material, MaterialChannel occlusionChannel, ModelTextureData? metallicRoughness)
  {
    // One merge per material; a cached null also short-circuits.
    if (s_occlusionMerges.TryGetValue(material, out var cached))
    {
      return cached.Value;
    }
    ModelTextureData? merged = null;
    try
    {
      // Without an OcclusionStrength parameter, full strength is used.
      float strength = 1;
      foreach (var param in occlusionChannel.Parameters)
      {
        if (param.Name == "OcclusionStrength" && param.Value is float v)
        {
          strength = v;
        }
      }
      var occlusion = ExtractTexture(occlusionChannel);
      if (occlusion != null)
      {
        merged = MergeOcclusion(metallicRoughness, occlusion, strength);
      }
    }
    catch (Exception)
    {
      // An unreadable occlusion texture is simply not merged.
    }
    // The result is stored even when null or after an exception, so later primitives with this
    // material reuse it.
    s_occlusionMerges.AddOrUpdate(material, new StrongBox<ModelTextureData?>(merged));
    return merged;
  }

  /// <summary>
  /// Writes the occlusion texture, weighted by <paramref name="strength"/>, into the red channel of the
  /// metallic-roughness texture (or of a white texture when there is none).
  /// </summary>
  internal static unsafe ModelTextureData? MergeOcclusion(ModelTextureData? metallicRoughness, ModelTextureData occlusion, float strength)
  {
    // One texture can carry only one UV set and transform, so differing layouts refuse the merge.
    if (metallicRoughness != null
      && (metallicRoughness.UvSet != occlusion.UvSet || metallicRoughness.UvTransform != occlusion.UvTransform))
    {
      return null;
    }
    // Strength is clamped to 0..1, keeping the written red value within 0..255.
    strength = Math.Clamp(strength, 0f, 1f);
    using var decoded = SKBitmap.Decode(occlusion.Encoded);
    if (decoded == null)
    {
      return null;
    }
    SKBitmap? target = null;
    try
    {
      if (metallicRoughness != null)
      {
        using var packed = SKBitmap.Decode(metallicRoughness.Encoded);
        if (packed == null)
        {
          return null;
        }
        // Converted to unpremultiplied RGBA8888 at its own size, so the byte loop below can
        // address channels at fixed offsets.
        target = ToRgba(packed);
      }
      else
      {
        // Without a packed texture, a white target at the occlusion's size is used. Its green and
        // blue of 255 leave the roughness and metallic factors unscaled.
        target = new SKBitmap(new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        target.Erase(new SKColor(255, 255, 255, 255));
      }
      if (target == null)
      {
        return null;
      }
      // Occlusion is resampled to the target's size when they differ, so pixels line up one to
      // one.
      using var occlusionPixels = decoded.Width == target.Width && decoded.Height == target.Height
        ? ToRgba(decoded)
        : Resample(decoded, target.Width, target.Height);
      if (occlusionPixels == null)
      {
        return null;
      }
      byte* source = (byte*)occlusionPixels.GetPixels().ToPointer();
      byte* destination = (byte*)target.GetPixels().ToPointer();
      // Bounded by the smaller buffer so neither pointer runs past its pixels.
      int length = Math.Min(occlusionPixels.ByteCount, target.ByteCount);
      for (int offset = 0; offset + 3 < length; offset += 4)
      {
        // The occlusion value is read from the source's red byte.
        float ao = source[offset] / 255f;
        // Blends from 1 toward the occlusion value by strength, writing only the red byte and
        // leaving green, blue and alpha as they were. For ao 0.2 and strength 0.5 this gives 0.6,
        // stored as 153.
        destination[offset] = (byte)MathF.Round(255f * (1f + strength * (ao - 1f)));
      }
      // Re-encoded as PNG so the result has the same encoded form as other textures.
      using var data = target.Encode(SKEncodedImageFormat.Png, 100);
      if (data == null)
      {
        return null;
      }
      // Layout comes from the packed texture when there is one, including its wrap modes.
      var layout = metallicRoughness ?? occlusion;
      return new ModelTextureData(data.ToArray(), layout.UvSet, layout.UvTransform, layout.WrapS, layout.WrapT);
    }
    finally
    {
      // Disposed in the finally block on every path, including the early null returns inside the
      // try.
      target?.Dispose();
    }
  }

  private static SKBitmap? ToRgba(SKBitmap decoded) => Resample(decoded, decoded.Width, decoded.Height);

  private static SKBitmap? Resample(SKBitmap decoded, int width, int height)
  {
    // Allocates the RGBA8888 unpremultiplied destination, then scales into it with linear
    // filtering. On failure the new bitmap is disposed and null is returned.
    var result = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
    using var pixmap = result.PeekPixels();
    if (pixmap == null || !decoded.ScalePixels(pixmap, new SKSamplingOptions(SKFilterMode.Linear)))
    {
      result.Dispose();
      return null;
    }
    return result;
  }

  private static ModelTextureData? ExtractTexture(MaterialChannel channel)
  {
    // Only the texture's primary image is used.
    var image = channel.Texture?.PrimaryImage;
    if (image == null)
    {
      return null;
    }
    // Bytes are copied once per Image; an empty copy means no usable texture.
    var bytes = s_imageBytes.GetValue(image, i => i.Content.Content.ToArray());
    if (bytes.Length == 0)
    {
      return null;
    }
    var uvTransform = Matrix3x2.Identity;
    var transform = channel.TextureTransform;
    if (transform != null)
    {
      float cos = MathF.Cos(transform.Rotation);
      float sin = MathF.Sin(transform.Rotation);
      // Rotation and scale form the linear part and offset the translation. Rotation 0, scale (2,
      // 2) and offset (0.5, 0) send UV (0.3, 0.4) to (1.1, 0.8), which sampling later wraps to
      // (0.1, 0.8).
      uvTransform = new Matrix3x2(
        cos * transform.Scale.X, sin * transform.Scale.X,
        -sin * transform.Scale.Y, cos * transform.Scale.Y,
        transform.Offset.X, transform.Offset.Y);
    }
    var sampler = channel.Texture!.Sampler;
    // A texture without a sampler repeats on both axes.
    int wrapS = sampler != null ? (int)sampler.WrapS : 10497; // GL REPEAT
    int wrapT = sampler != null ? (int)sampler.WrapT : 10497;
    // The channel's texture-coordinate index becomes the UV set the rest of the loader reads.
    return new ModelTextureData(bytes, channel.TextureCoordinate, uvTransform, wrapS, wrapT);
  }

  private static void SanitizeNormals(Vector3[] normals, Vector3[] positions, uint[] indices)
  {
    Vector3[]? generated = null;
    for (int i = 0; i < normals.Length; i++)
    {
      float lengthSquared = normals[i].LengthSquared();
      // Non-finite normals, or ones shorter than 1e-4, count as degenerate.
      if (!float.IsFinite(lengthSquared) || lengthSquared < 1e-8f)
      {
        // Smooth normals are generated at most once, and only if a degenerate normal is found.
        generated ??= GenerateSmoothNormals(positions, indices);
        // The normal array can be longer than positions when accessor counts differ; those extra
        // entries fall back to +Z.
        normals[i] = i < generated.Length ? generated[i] : Vector3.UnitZ;
      }
    }
  }

  private static Vector3[] GenerateSmoothNormals(Vector3[] positions, uint[] indices)
  {
    var normals = new Vector3[positions.Length];
    for (int i = 0; i + 2 < indices.Length; i += 3)
    {
      uint a = indices[i], b = indices[i + 1], c = indices[i + 2];
      if (a >= positions.Length || b >= positions.Length || c >= positions.Length)
      {
        continue;
      }
      // The cross product is left unnormalized. Its length is twice the triangle's area, so larger
      // faces weigh more in the vertex average.
      var face = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
      normals[a] += face;
      normals[b] += face;
      normals[c] += face;
    }
    for (int i = 0; i < normals.Length; i++)
    {
      // Vertices touched by no valid triangle get +Z.
      normals[i] = normals[i].LengthSquared() > 0 ? Vector3.Normalize(normals[i]) : Vector3.UnitZ;
    }
    return normals;
  }

  /// <summary>
  /// The sphere around all draws' world bounds, and the sphere around the subject (the draws clustered
  /// around the median center, without far outliers).
  /// </summary>
  private static (Vector3 Center, float Radius, Vector3 SubjectCenter, float SubjectRadius) ComputeBoundingSpheres(IReadOnlyList<ModelPrimitiveData> primitives, IReadOnlyList<ModelDrawData> draws, IReadOnlyList<Matrix4x4>? worlds = null)
  {
    var min = new Vector3(float.MaxValue);
    var max = new Vector3(float.MinValue);
    bool any = false;
    var spheres = new List<(Vector3 Center, float Radius)>(draws.Count);
    for (int i = 0; i < draws.Count; i++)
    {
      var draw = draws[i];
      var primitive = primitives[draw.PrimitiveIndex];
      var world = worlds != null ? worlds[i] : draw.World;
      var localMin = new Vector3(float.MaxValue);
      var localMax = new Vector3(float.MinValue);
      // Local box of the primitive; each draw reuses it with its own world matrix.
      foreach (var position in primitive.Positions)
      {
        localMin = Vector3.Min(localMin, position);
        localMax = Vector3.Max(localMax, position);
      }
      var drawMin = new Vector3(float.MaxValue);
      var drawMax = new Vector3(float.MinValue);
      // The eight transformed corners give a world box that encloses the transformed primitive,
      // though it may be larger than the tightest one.
      for (int corner = 0; corner < 8; corner++)
      {
        var point = Vector3.Transform(new Vector3(
          (corner & 1) == 0 ? localMin.X : localMax.X,
          (corner & 2) == 0 ? localMin.Y : localMax.Y,
          (corner & 4) == 0 ? localMin.Z : localMax.Z), world);
        drawMin = Vector3.Min(drawMin, point);
        drawMax = Vector3.Max(drawMax, point);
        min = Vector3.Min(min, point);
        max = Vector3.Max(max, point);
        any = true;
      }
      if (drawMin.X <= drawMax.X)
      {
        // Each draw's sphere circumscribes its world box: a box from (0,0,0) to (2,2,1) gives
        // center (1,1,0.5) and radius 1.5.
        spheres.Add(((drawMin + drawMax) / 2, (drawMax - drawMin).Length() / 2));
      }
    }
    if (!any)
    {
      // With no draws, a unit sphere at the origin is returned for both the full and subject
      // spheres.
      return (Vector3.Zero, 1, Vector3.Zero, 1);
    }
    var center = (min + max) / 2;
    // The radius has a floor of 1e-5, so a model collapsed to a point never gets a zero radius.
    var radius = Math.Max((max - min).Length() / 2, 1e-5f);
    var (subjectCenter, subjectRadius) = ComputeSubjectSphere(spheres, center, radius);
    return (center, radius, subjectCenter, subjectRadius);
  }

  private static (Vector3 Center, float Radius) ComputeSubjectSphere(List<(Vector3 Center, float Radius)> spheres, Vector3 fullCenter, float fullRadius)
  {
    static float Median(IEnumerable<float> values)
    {
      var sorted = values.OrderBy(value => value).ToArray();
      // For even counts this takes the upper of the two middle values.
      return sorted[sorted.Length / 2];
    }

    // With fewer than four draws there are too few samples for outlier rejection, so the full
    // sphere is used.
    if (spheres.Count < 4)
    {
      return (fullCenter, fullRadius);
    }
    // Per-axis median of the draw centers, which a few distant draws cannot pull away.
    var anchor = new Vector3(
      Median(spheres.Select(s => s.Center.X)),
      Median(spheres.Select(s => s.Center.Y)),
      Median(spheres.Select(s => s.Center.Z)));
    // Reach is how far a draw extends from the anchor: center distance plus radius.
    var reaches = spheres.Select(s => Vector3.Distance(anchor, s.Center) + s.Radius).ToArray();
    // Five times the median reach, but never below 2% of the full radius. Reaches 1, 1, 2, 3, 100
    // give a median of 2 and a cutoff of 10, so only the 100 is dropped.
    float cutoff = MathF.Max(Median(reaches) * 5, fullRadius * 0.02f);
    var min = new Vector3(float.MaxValue);
    var max = new Vector3(float.MinValue);
    int kept = 0;
    for (int i = 0; i < spheres.Count; i++)
    {
      if (reaches[i] > cutoff)
      {
        continue;
      }
      var (center, radius) = spheres[i];
      min = Vector3.Min(min, center - new Vector3(radius));
      max = Vector3.Max(max, center + new Vector3(radius));
      kept++;
    }
    // If nothing or everything was dropped, the full sphere stands in for the subject.
    if (kept == spheres.Count || kept == 0)
    {
      return (fullCenter, fullRadius);
    }
    // The kept spheres' box becomes the subject sphere, with its radius floored at 0.5% of the
    // full radius.
    return ((min + max) / 2, Math.Max((max - min).Length() / 2, fullRadius * 0.005f));
  }
}
