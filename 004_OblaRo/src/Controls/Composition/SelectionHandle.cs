/*
 * Turns left-button mouse drags on a handle into calls on its owning indicator. A press captures
 * the mouse and records the pointer position. Each move reports the delta since the previous move,
 * scaled by the owner's SurfacePerDip, with isCommit false. A release or a lost capture sends one
 * zero-delta commit. Kind and index tell the owner which handle moved, and ToHandleContext packs
 * them with the owner's TargetVisualId.
 */
#nullable enable
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Graphics.Interaction;
using OblaRo.Presentation.Interaction;
using WpfBorder = System.Windows.Controls.Border;

namespace OblaRo.Controls.Composition;

using Vector = Spatial.Vector;

/// <summary>
/// Mouse-drag control point hosted by a WPF selection indicator.
/// </summary>
public sealed class SelectionHandle: WpfBorder
{
    private readonly SelectionIndicator _owner;
    private readonly IndicatorDragKind _kind;
    private readonly int _index;

    /// <summary>
    /// Last pointer position in DIPs relative to _reference; it is replaced on every move so deltas
    /// are incremental.
    /// </summary>
    private Point _lastDip;
    /// <summary>
    /// True from press until release or capture loss; it blocks stray moves and allows only one
    /// commit per drag.
    /// </summary>
    private bool _dragging;
    private IInputElement? _reference;

    public SelectionHandle(
        SelectionIndicator owner,
        IndicatorDragKind kind,
        int index)
    {
        _owner = owner;
        _kind = kind;
        _index = index;
    }

    public SelectionIndicator Owner => _owner;
    public IndicatorDragKind Kind => _kind;
    public int Index => _index;

    public IndicatorHandleContext ToHandleContext() =>
        new(_owner.TargetVisualId, _kind, _index);

    /// <summary>
    /// Prefers the owner's visual parent, then the presentation root, then the handle itself;
    /// positions measured against the parent are unaffected if the indicator repositions itself
    /// mid-drag.
    /// </summary>
    private IInputElement ReferenceElement()
    {
        return VisualTreeHelper.GetParent(_owner) as IInputElement
            ?? PresentationSource.FromVisual(this)?.RootVisual as IInputElement
            ?? this;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _dragging = true;
        _reference = ReferenceElement();
        _lastDip = e.GetPosition(_reference);
        // Capture keeps moves and the release arriving even when the pointer leaves the handle.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if(!_dragging) return;

        var current = e.GetPosition(_reference);
        // For example, a last position of (100, 50) and a current one of (104, 47) give (4, -3);
        // with SurfacePerDip 2 the owner receives (8, -6).
        var delta = current - _lastDip;
        _lastDip = current;

        var surfaceDelta = new Vector((float)delta.X * _owner.SurfacePerDip, (float)delta.Y * _owner.SurfacePerDip);
        _owner.RaiseDrag(_kind, _index, surfaceDelta, isCommit: false);
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if(!_dragging) return;

        // State is cleared before releasing capture, because the release raises LostMouseCapture,
        // which would otherwise send a second commit.
        _dragging = false;
        _reference = null;
        ReleaseMouseCapture();
        _owner.RaiseDrag(_kind, _index, default, isCommit: true);
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // If capture is taken away mid-drag, the drag still ends with a commit.
        base.OnLostMouseCapture(e);
        if(!_dragging) return;

        _dragging = false;
        _reference = null;
        _owner.RaiseDrag(_kind, _index, default, isCommit: true);
    }
}
