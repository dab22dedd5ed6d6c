using Humanizer;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Interaction;
using OblaRo.Services;
using static OblaRo.Graphics.Brush;

namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// A captured Obsidian context menu. <see cref="ContextualTarget"/> resolves which
/// single visual a right-click targets. That decision is frozen here once, so the
/// submenus keep editing the visual the menu was opened on instead of re-resolving
/// against the live selection.
/// </summary>
public sealed class ObsidianMenuContext
{
    private readonly ICanvasViewModel _target;
    private readonly Id<Visual> _visualId;
    private readonly bool _isCalloutPart;
    private readonly string? _kind;

    /// <summary>
    /// The point the menu was opened on when it was opened on a handle, otherwise null.
    /// The Add/Remove Point items edit only the vertex the presenter right-clicked.
    /// </summary>
    private readonly IndicatorHandleContext? _handle;

    private ObsidianMenuContext(ICanvasViewModel target, Visual visual, IndicatorHandleContext? handle)
    {
        _target = target;
        _visualId = visual.Id;
        _isCalloutPart = visual.IsAnnotationPart();
        // Otherwise the kind is the key segment at index 1, or null when absent, which DisplayName
        // shows as "Annotation".
        _kind = _isCalloutPart
            ? "Callout"
            : visual.Key.TryGetValueAt(1, out string? kind) ? kind : null;
        _handle = handle;
    }

    /// <summary>
    /// Captures the menu target against the host's current selection, or returns null
    /// when the selection has nothing an Obsidian annotation would edit.
    /// </summary>
    public static ObsidianMenuContext? Capture(ICanvasViewModel target, IndicatorHandleContext? handle = null)
    {
        var host = target.ContentHost;
        var visual = host is null ? null : ContextualTarget.ResolveForMenu(host.State, handle);

        //  Keep the visual the right-click resolved to.
        target.ContextualVisualId = visual?.Id;

        // ContextualVisualId is set before this check, so a click that resolves to nothing clears
        // the earlier value.
        if (visual is null)
        {
            return null;
        }

        //  Only keep the handle when it belongs to the resolved visual.
        bool ownsHandle = handle is not null && handle.VisualId == visual.Id;
        return new ObsidianMenuContext(target, visual, ownsHandle ? handle : null);
    }

    /// <summary>
    /// Looked up by id on every access, so if the visual is deleted after the menu opens, getters
    /// fall back to defaults and edits do nothing.
    /// </summary>
    private Visual? Current => _target.ContentHost.State.Composition.Root.FindVisual(_visualId);

    /// <summary>The humanized annotation kind, or "Annotation" when it is unknown.</summary>
    public string DisplayName => string.IsNullOrEmpty(_kind) ? "Annotation" : _kind.Humanize(LetterCasing.Title);

    /// <summary>Whether the visual has a solid fill or stroke color to edit.</summary>
    public bool IsColorable => !_isCalloutPart && Current is { } v && (v.Style.Fill is SolidColor fillColor && fillColor.Color.A > 0 || v.Style.HasStroke && v.Style.Stroke.Brush is SolidColor);

    public Drawing.Color GetColor()
    {
        if (Current is { } current)
        {
            if (current.Style.Fill is SolidColor fillColor && fillColor.Color.A > 0)
            {
                return fillColor.Color.ToDrawing();
            }
            if (current.Style.HasStroke && current.Style.Stroke.Brush is SolidColor strokeColor)
            {
                return strokeColor.Color.ToDrawing();
            }
        }
        return Drawing.Colors.Black;
    }

    public void SetColor(Drawing.Color value)
    {
        if (Current is not { } current || !IsColorable)
        {
            return;
        }
        var next = current.Style;
        // A fill with zero alpha counts as no fill, so only the stroke is recolored. This matches
        // GetColor.
        if (next.Fill is SolidColor fillColor && fillColor.Color.A > 0)
        {
            //  Keep the existing alpha of the color.
            next = next with { Fill = new SolidColor(new(fillColor.Color.A, value.R, value.G, value.B)) };
        }

        if (next.HasStroke)
        {
            if (next.Stroke.Brush is SolidColor strokeColor)
            {
                next = next with { Stroke = next.Stroke with { Brush = new SolidColor(new(strokeColor.Color.A, value.R, value.G, value.B)) } };
            }
        }
        Apply(current, next, new(UserActionType.AnnotationChangedColor, DisplayName));
    }

    public float GetOpacity() => Current?.Style.Opacity ?? 1f;

    public void SetOpacity(float value)
    {
        if (Current is { } current)
        {
            Apply(current, current.Style with { Opacity = value }, new(UserActionType.AnnotationChangedOpacity, DisplayName));
        }
    }

    private void Apply(Visual current, Style style, UserAction action)
    {
        // An unchanged style returns early, so picking the current color or opacity records no
        // empty undo step.
        if (style == current.Style)
        {
            return;
        }
        Apply(new SetVisualStyleCommand(current.Id, style), action);
    }

    /// <summary>
    /// Applies the command to the composition the host is viewing and records an undo step.
    /// </summary>
    private void Apply<TCommand>(TCommand cmd, UserAction action) where TCommand : CompositionCommand
    {
        var host = _target.ContentHost;
        var composition = host.State.Composition;
        // The composition is read before applying so the undo step holds both states. If TryApply
        // fails, nothing is attached or recorded.
        if (host.Composer.TryApply(composition, cmd, out var next))
        {
            host.Attach(next);
            _target.AddUndoAction(composition, next, host, action);
        }
    }

    /// <summary>
    /// The index of the vertex the menu was opened on, or null when this menu was
    /// not opened on a vertex handle.
    /// </summary>
    public int? VertexIndex => _handle is { IsVertex: true } handle && !_isCalloutPart ? handle.HandleIndex : null;

    public bool IsVertexMenu => VertexIndex is int index && Current is { } v && GeometryEditor.CanInsertVertex(v.Geometry, index);

    /// <summary>
    /// The index is checked against the current point count because the geometry can change after
    /// the menu was captured.
    /// </summary>
    public bool CanRemovePoint => VertexIndex is int index && Current is { } v && index < v.Geometry.Points.Length && GeometryEditor.CanRemoveVertex(v.Geometry);

    public void AddPoint()
    {
        if (VertexIndex is not int index || Current is not { } v)
        {
            return;
        }

        var next = GeometryEditor.InsertVertex(v.Geometry, index);
        // Equal geometry means the editor made no change, so no command or undo step follows.
        if (next != v.Geometry)
        {
            Apply(new SetVisualGeometryCommand(v.Id, next), new(UserActionType.AnnotationChanged, DisplayName));
        }
    }

    public void RemovePoint()
    {
        if (VertexIndex is not int index || Current is not { } v)
        {
            return;
        }

        var next = GeometryEditor.RemoveVertex(v.Geometry, index);
        if (next != v.Geometry)
        {
            Apply(new SetVisualGeometryCommand(v.Id, next), new(UserActionType.AnnotationChanged, DisplayName));
        }
    }

    //  The rate is read from the primary media clock, or the cue clock when there is none.

    public static float GetPlaybackSpeed(ICanvasViewModel target)
    {
        var clocks = target.ContentHost.State.Clocks;
        // With no media or cue clock the speed reads as 1.
        return (float)((clocks.PrimaryMedia ?? clocks.Cue)?.Rate ?? 1d);
    }

    public static void SetPlaybackSpeed(ICanvasViewModel target, float value)
    {
        // Posted to the host as a message, and no undo step is recorded.
        target.ContentHost.Post(new SetRateMessage(value));
    }
}
