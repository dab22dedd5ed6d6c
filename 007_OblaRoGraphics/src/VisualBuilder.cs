/*
 * Mutable counterpart of Visual: a tree of builders with parent links that produces immutable
 * Visual trees through Build. Every property setter goes through SetField, which ignores equal
 * values and otherwise calls MarkDirty. MarkDirty flags the node and its ancestors until it
 * reaches one that is already dirty. Build returns the cached Visual while a node is clean;
 * otherwise it rebuilds the children in ZIndex order, reusing their caches, and stores a new
 * Visual. FromVisual goes the other way and seeds each builder's cache with the source Visual, so
 * an unchanged tree builds back to the same instances.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace OblaRo.Graphics;

/// <summary>
/// The primary constructor takes the Id and key, and every other constructor chains to it; the
/// parameterless and key-only ones draw a fresh Id from Id&lt;Visual&gt;.NextId.
/// </summary>
public sealed class VisualBuilder(Id<Visual> id, SemanticKey key) : IVisual, IVisualInfo
{
    public Id<Visual> Id { get; } = id;

    /// <summary>
    /// Back-link set by the child-adding methods and FromVisual and cleared on removal; MarkDirty
    /// follows it upward, and the add methods use it to refuse a child that already belongs to a
    /// builder.
    /// </summary>
    VisualBuilder? _parent;
    readonly List<VisualBuilder> _children = new();

    /// <summary>
    /// Last result of Build, returned unchanged while _isDirty is false.
    /// </summary>
    Visual? _cachedVisual;
    /// <summary>
    /// Starts true so a new builder always produces a Visual on its first Build.
    /// </summary>
    bool _isDirty = true;

    SemanticKey _key = key;
    int _referenceId = 0;
    bool _isVisible = true;

    Style _style = Style.Empty;
    Layout _layout = Layout.Inherited.Instance;
    Geometry _geometry = Geometry.Empty.Instance;
    Geometry _clippingMask = Geometry.Empty.Instance;
    bool _clipToLayoutBounds = false;
    HitTestPolicy _hitPolicy = HitTestPolicy.None;
    bool _isInteractive = true;
    float _opacity = 1.0f;
    int _zIndex = 0;
    float _contentInset = 0f;
    bool _isChrome = false;

    public VisualBuilder() : this(SemanticKey.Empty)
    {
    }

    public VisualBuilder(Id<Visual> id) : this(id, SemanticKey.Empty)
    {
    }

    public VisualBuilder(SemanticKey key) : this(Id<Visual>.NextId(), key)
    {
    }

    public static VisualBuilder FromVisual(Visual visual, bool generateNewIds = false)
    {
        ArgumentNullException.ThrowIfNull(visual);

        // With generateNewIds false the builder keeps the source Id, so building an unchanged copy
        // yields a Visual equal to the source.
        var builder = new VisualBuilder(generateNewIds ? Id<Visual>.NextId() : visual.Id)
        {
            ReferenceId = visual.ReferenceId,
            Key = visual.Key,
            IsVisible = visual.IsVisible,
            Style = visual.Style,
            Layout = visual.Layout,
            Geometry = visual.Geometry,
            ClippingMask = visual.ClippingMask,
            ClipToLayoutBounds = visual.ClipToLayoutBounds,
            HitPolicy = visual.HitPolicy,
            ZIndex = visual.ZIndex,
            IsInteractive = visual.IsInteractive,
            Opacity = visual.Opacity,
            ContentInset = visual.ContentInset,
            IsChrome = visual.IsChrome
        };

        foreach (var child in visual.Children)
        {
            var childBuilder = VisualBuilder.FromVisual(child, generateNewIds);
            // Assigned directly rather than through AddChild; the freshly made child has no
            // parent, and the dirty flag is set explicitly below.
            childBuilder._parent = builder;
            builder._children.Add(childBuilder);
        }

        // The cache is seeded after the children are attached. With generateNewIds false the whole
        // tree is clean and Build returns the original Visual instances. With true the builder
        // stays dirty, so Build produces a new Visual carrying the new Id.
        builder._cachedVisual = visual;
        builder._isDirty = generateNewIds;

        return builder;
    }

    public VisualBuilder AddChildren(IReadOnlyList<VisualBuilder> children)
    {
        ArgumentNullException.ThrowIfNull(children);

        // All children are checked before any is attached, so a single parented entry makes the
        // call throw without changing this builder or the other children.
        if (children.Any(c => c._parent != null))
            throw new InvalidOperationException("The child already has a parent.");

        foreach (var child in children)
            child._parent = this;
        _children.AddRange(children);

        MarkDirty();
        return this;
    }

    public VisualBuilder AddChild(VisualBuilder child)
    {
        ArgumentNullException.ThrowIfNull(child);

        if (child._parent != null)
            throw new InvalidOperationException("The child already has a parent.");

        child._parent = this;

        _children.Add(child);
        MarkDirty();
        return this;
    }

    public VisualBuilder InsertChild(int atIndex, VisualBuilder child)
    {
        ArgumentNullException.ThrowIfNull(child);

        if (child._parent != null)
            throw new InvalidOperationException("The child already has a parent.");

        child._parent = this;

        // The position only sets insertion order; Build still reorders by ZIndex, and insertion
        // order decides only among equal ZIndex values.
        _children.Insert(atIndex, child);
        MarkDirty();
        return this;
    }

    /// <summary>
    /// Unlike the other add methods, this overload returns the new child rather than this builder,
    /// so calls chained on it configure the child.
    /// </summary>
    public VisualBuilder AddChild(SemanticKey key, Style style, Layout layout, Geometry geometry)
    {
        var child = new VisualBuilder
        {
            Key = key,
            Style = style,
            Layout = layout,
            Geometry = geometry,
            _parent = this
        };

        _children.Add(child);
        MarkDirty();
        return child;
    }

    public bool RemoveChild(VisualBuilder child)
    {
        ArgumentNullException.ThrowIfNull(child);

        // A builder that is not among the children is left untouched, and nothing is marked dirty.
        var result = _children.Remove(child);

        if (result)
        {
            child._parent = null;
            MarkDirty();
        }

        return result;
    }

    public void ClearChildren()
    {
        // Returning early keeps an already empty builder from being marked dirty and losing its
        // cached Visual.
        if (_children.Count == 0)
            return;

        foreach (var child in _children)
            child._parent = null;
        _children.Clear();

        MarkDirty();
    }

    /// <summary>
    /// Kept out of JSON so serializing a tree does not follow the back-link from each child to its
    /// parent.
    /// </summary>
    [JsonIgnore]
    public VisualBuilder? Parent => _parent;

    public IReadOnlyList<VisualBuilder> Children => _children;
    IReadOnlyList<IVisual> IVisual.Children => _children;

    public int ReferenceId
    {
        get => _referenceId;
        set => SetField(ref _referenceId, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetField(ref _isVisible, value);
    }

    public SemanticKey Key
    {
        get => _key;
        set => SetField(ref _key, value);
    }

    public Style Style
    {
        get => _style;
        set => SetField(ref _style, value);
    }

    public Layout Layout
    {
        get => _layout;
        set => SetField(ref _layout, value);
    }

    public Geometry Geometry
    {
        get => _geometry;
        set => SetField(ref _geometry, value);
    }

    public Geometry ClippingMask
    {
        get => _clippingMask;
        set => SetField(ref _clippingMask, value);
    }

    public bool ClipToLayoutBounds
    {
        get => _clipToLayoutBounds;
        set => SetField(ref _clipToLayoutBounds, value);
    }

    public HitTestPolicy HitPolicy
    {
        get => _hitPolicy;
        set => SetField(ref _hitPolicy, value);
    }

    public int ZIndex
    {
        get => _zIndex;
        set => SetField(ref _zIndex, value);
    }

    public bool IsInteractive
    {
        get => _isInteractive;
        set => SetField(ref _isInteractive, value);
    }

    public float Opacity
    {
        get => _opacity;
        set => SetField(ref _opacity, value);
    }

    public float ContentInset
    {
        get => _contentInset;
        set => SetField(ref _contentInset, value);
    }

    public bool IsChrome
    {
        get => _isChrome;
        set => SetField(ref _isChrome, value);
    }

    public Visual Build()
    {
        // A clean builder returns the same instance, so callers and Visual.Equals can detect an
        // unchanged tree by reference.
        if (_isDirty == false && _cachedVisual != null)
            return _cachedVisual;

        // OrderBy is a stable sort, so children with equal ZIndex keep insertion order: ZIndex
        // values 2, 0, 2 on children A, B, C build as B, A, C.
        var sorted = _children.OrderBy(v => v.ZIndex).ToList();

        var builtChildren = new Visual[sorted.Count];
        // Each child's Build returns its own cache when clean, so only the dirty path from a
        // changed node up to the root is rebuilt, and unchanged subtrees are shared between
        // successive results.
        for (int i = 0; i < sorted.Count; i++)
            builtChildren[i] = sorted[i].Build();

        _cachedVisual = new Visual {
            Id = this.Id,
            ReferenceId = _referenceId,
            Key = _key,
            Geometry = _geometry,
            Style = _style,
            Layout = _layout,
            ClippingMask = _clippingMask,
            ClipToLayoutBounds = _clipToLayoutBounds,
            HitPolicy = _hitPolicy,
            IsVisible = _isVisible,
            ZIndex = _zIndex,
            IsInteractive = _isInteractive,
            Opacity = _opacity,
            ContentInset = _contentInset,
            IsChrome = _isChrome,
            Children = ImmutableCollectionsMarshal.AsImmutableArray<Visual>([.. builtChildren])
        };

        // Cleared only after the new Visual is stored, so the next Build without changes returns
        // it.
        _isDirty = false;
        return _cachedVisual;
    }

    /// <summary>
    /// Public so code outside the setters can force the next Build of this node and its ancestors
    /// to create new Visuals.
    /// </summary>
    public void MarkDirty()
    {
        // Propagate up to the root builder. Stops early on the first
        // already-dirty node since everything above it must also already be dirty.
        if (_isDirty) return;

        _isDirty = true;
        _parent?.MarkDirty();
    }

    void SetField<T>(ref T field, T value)
    {
        // Uses the type's default equality, so assigning an equal value, or an equal instance for
        // types with value equality, neither changes the field nor invalidates the cache.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        MarkDirty();
    }
}
