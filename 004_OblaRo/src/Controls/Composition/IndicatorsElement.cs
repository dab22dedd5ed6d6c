/*
 * Keeps at most one indicator of each kind as a Canvas child: selection, callout resize, pane
 * layout, hover, placement and text edit. Each setter replaces its field only when the value
 * really changes, moves event handlers from the old indicator to the new one, then calls
 * `SyncChildren`. `SyncChildren` makes `Children` match the fields. Drag, exit and text events
 * from the indicators are raised again as this element's own events. The `Update…Geometry` methods
 * refresh an existing indicator in place rather than replacing it. Changing `GeometryTransform`
 * rebuilds every present indicator with the new transform.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Windows.Controls;

using OblaRo.Graphics.Interaction;
using OblaRo.Spatial;

namespace OblaRo.Controls.Composition;

public class IndicatorsElement : Canvas
{
    /// <summary>
    /// Every newly created indicator gets this transform, so it must be current before the setters
    /// run.
    /// </summary>
    private IScaleTranslateMatrix _geometryTransform = ScaleTranslateMatrix.Identity;
    private SelectionIndicator? _selectedIndicator;
    private CalloutResizeIndicator? _calloutResizeIndicator;
    private PaneLayoutIndicator? _paneLayoutIndicator;
    private HoverIndicator? _hoveredIndicator;
    private PlacementIndicator? _placementIndicator;
    private TextEditIndicator? _textEditIndicator;

    /// <summary>Fires while the open text layer's editor changes, carrying its current text.</summary>
    public event EventHandler<string>? TextEditRequested;

    /// <summary>Fires when the open text layer's editor closes; <c>true</c> commits its text.</summary>
    public event EventHandler<bool>? TextEditCompleted;

    /// <summary>Fires when the user exits pane layout edit.</summary>
    public event EventHandler? PaneLayoutEditExitRequested;

    /// <summary>
    /// Fires when the user drags an indicator's handle, carrying the drag message.
    /// </summary>
    public event EventHandler<OblaRo.Graphics.Interaction.IndicatorDragMessage>? DragRequested;

    /// <summary>
    /// Handlers are removed before the fields are cleared, so dropped indicators no longer forward
    /// drags. Hover and placement indicators have no handlers to remove.
    /// </summary>
    public void Clear()
    {
        if (_selectedIndicator is { } selectedIndicator)
        {
            selectedIndicator.DragRequested -= SelectedIndicator_DragRequested;
        }

        if (_calloutResizeIndicator is { } calloutResize)
        {
            calloutResize.DragRequested -= SelectedIndicator_DragRequested;
        }

        DetachPaneLayoutEdit();
        DetachTextEdit();
        _selectedIndicator = null;
        _calloutResizeIndicator = null;
        _hoveredIndicator = null;
        _placementIndicator = null;

        SyncChildren();
    }

    /// <summary>
    /// Both handlers are removed, and the field is cleared even when it was already null.
    /// </summary>
    private void DetachPaneLayoutEdit()
    {
        if (_paneLayoutIndicator is { } indicator)
        {
            indicator.DragRequested -= SelectedIndicator_DragRequested;
            indicator.ExitRequested -= PaneLayoutIndicator_ExitRequested;
        }

        _paneLayoutIndicator = null;
    }

    private void PaneLayoutIndicator_ExitRequested(object? sender, EventArgs e) =>
        PaneLayoutEditExitRequested?.Invoke(sender, e);

    /// <summary>
    /// Removes both text handlers and clears the field.
    /// </summary>
    private void DetachTextEdit()
    {
        if (_textEditIndicator is { } indicator)
        {
            indicator.TextEdited -= TextEditIndicator_TextEdited;
            indicator.Completed -= TextEditIndicator_Completed;
        }

        _textEditIndicator = null;
    }

    private void TextEditIndicator_TextEdited(object? sender, string text) =>
        TextEditRequested?.Invoke(sender, text);

    private void TextEditIndicator_Completed(object? sender, bool commit) =>
        TextEditCompleted?.Invoke(sender, commit);

    /// <summary>Shows (or clears) an inline editor over the focused text layer.</summary>
    public void SetTextEdit(OblaRo.Graphics.Interaction.TextEditState? state, Matrix localToSurface)
    {
        // With a null state, the children are synced only if an editor was open, so a repeated
        // null changes nothing.
        if (state is null)
        {
            if (_textEditIndicator is not null)
            {
                DetachTextEdit();
                SyncChildren();
            }

            return;
        }

        // The same visual keeps its editor and only updates it, which keeps any typing in
        // progress. A different visual gets a new editor.
        if (_textEditIndicator is { } existing && existing.State.VisualId == state.VisualId)
        {
            existing.Update(state, localToSurface);
            return;
        }

        DetachTextEdit();
        // The new editor gets the transform already in force.
        _textEditIndicator = new TextEditIndicator(state, localToSurface, _geometryTransform);
        _textEditIndicator.TextEdited += TextEditIndicator_TextEdited;
        _textEditIndicator.Completed += TextEditIndicator_Completed;
        SyncChildren();
    }

    /// <summary>
    /// Each present indicator is replaced by what its `WithTransform` returns; null fields stay
    /// null.
    /// </summary>
    private void SetGeometryTransform(IScaleTranslateMatrix transform)
    {
        _selectedIndicator = (SelectionIndicator?)_selectedIndicator?.WithTransform(transform);
        _calloutResizeIndicator = (CalloutResizeIndicator?)_calloutResizeIndicator?.WithTransform(transform);
        _paneLayoutIndicator = (PaneLayoutIndicator?)_paneLayoutIndicator?.WithTransform(transform);
        _hoveredIndicator = (HoverIndicator?)_hoveredIndicator?.WithTransform(transform);
        _placementIndicator = (PlacementIndicator?)_placementIndicator?.WithTransform(transform);
        _textEditIndicator = (TextEditIndicator?)_textEditIndicator?.WithTransform(transform);

        SyncChildren();
    }

    /// <summary>
    /// For each kind: a null field removes every child of that type. A field that is not yet a
    /// child first removes stale ones of that type, then is added. Children added later are drawn
    /// above earlier ones.
    /// </summary>
    private void SyncChildren()
    {
        if (_hoveredIndicator is not { } hovered)
        {
            RemoveChildren<HoverIndicator>();
        }
        else
        {
            if (!Children.Contains(hovered))
            {
                RemoveChildren<HoverIndicator>();
                Children.Add(hovered);
            }
        }

        if (_paneLayoutIndicator is not { } paneLayout)
        {
            RemoveChildren<PaneLayoutIndicator>();
        }
        else
        {
            if (!Children.Contains(paneLayout))
            {
                RemoveChildren<PaneLayoutIndicator>();
                Children.Add(paneLayout);
            }
        }

        if (_calloutResizeIndicator is not { } calloutResize)
        {
            RemoveChildren<CalloutResizeIndicator>();
        }
        else if (!Children.Contains(calloutResize))
        {
            RemoveChildren<CalloutResizeIndicator>();
            Children.Add(calloutResize);
        }

        // The filter limits removal to plain selection indicators, sparing the callout-resize and
        // pane-layout indicators that also match `SelectionIndicator`.
        if (_selectedIndicator is null)
        {
            // `ToList` takes a copy first, so removal does not change `Children` while it is being
            // enumerated.
            RemoveChildren(
                Children
                    .OfType<SelectionIndicator>()
                    .Where(x => x is not CalloutResizeIndicator && x is not PaneLayoutIndicator)
                    .ToList());
        }
        else if (!Children.Contains(_selectedIndicator))
        {
            RemoveChildren(
                Children
                    .OfType<SelectionIndicator>()
                    .Where(x => x is not CalloutResizeIndicator && x is not PaneLayoutIndicator)
                    .ToList());
            Children.Add(_selectedIndicator);
        }

        if (_placementIndicator is not { } placement)
        {
            RemoveChildren<PlacementIndicator>();
        }
        else
        {
            if (!Children.Contains(placement))
            {
                RemoveChildren<PlacementIndicator>();
                Children.Add(placement);
            }
        }

        // Added last, so the text editor is drawn above every geometry indicator.
        if (_textEditIndicator is not { } textEdit)
        {
            RemoveChildren<TextEditIndicator>();
        }
        else
        {
            if (!Children.Contains(textEdit))
            {
                RemoveChildren<TextEditIndicator>();
                Children.Add(textEdit);
            }
        }
    }

    /// <summary>
    /// Removes every child of type `T`; nothing happens on an empty canvas.
    /// </summary>
    private void RemoveChildren<T>()
        where T : Indicator
    {
        if (Children.Count == 0)
        {
            return;
        }

        // The matches are copied before removal for the same reason as the selection removal.
        RemoveChildren(Children.OfType<T>().ToList());
    }

    private void RemoveChildren(IEnumerable<Indicator> children)
    {
        if (Children.Count == 0)
        {
            return;
        }

        foreach (var child in children)
        {
            Children.Remove(child);
        }
    }

    /// <summary>
    /// Re-renders the selection outline from freshly-measured geometry for the same
    /// visuals, without rebuilding the indicator (which would drop an in-flight
    /// resize handle drag).
    /// </summary>
    public void UpdateSelectedGeometry(ImmutableArray<IndicatorVisual> content)
    {
        // Content the indicator cannot take is ignored here; replacing the indicator is left to
        // `SetSelected`.
        if (_selectedIndicator is { } selected && selected.CanUpdateTo(content))
        {
            selected.UpdateGeometry(content);
        }
    }

    // Re-published so the host hears handle drags of every indicator.
    private void SelectedIndicator_DragRequested(object? sender, OblaRo.Graphics.Interaction.IndicatorDragMessage e) =>
        DragRequested?.Invoke(sender, e);

    /// <summary>
    /// Returns an empty array when nothing is selected.
    /// </summary>
    public ImmutableArray<IndicatorVisual> Selected => _selectedIndicator?.Content ?? [];

    /// <summary>
    /// Replaces the selection indicator when the selected visuals change; an empty
    /// selection removes it.
    /// </summary>
    public void SetSelected(ImmutableArray<IndicatorVisual> value)
    {
        // The comparison uses `IndicatorVisual` record equality element by element. An unchanged
        // selection keeps the current indicator and any drag in progress.
        if ((_selectedIndicator?.Content ?? []).SequenceEqual(value))
        {
            return;
        }

        // A default or empty array both remove the selection indicator.
        if (value.IsDefaultOrEmpty)
        {
            if (_selectedIndicator is { } existingS)
            {
                existingS.DragRequested -= SelectedIndicator_DragRequested;
            }

            _selectedIndicator = null;
        }
        else
        {
            // A changed selection always gets a new indicator, subscribed to the shared drag
            // handler.
            _selectedIndicator = SelectionIndicator.Create(value, _geometryTransform);
            _selectedIndicator.DragRequested += SelectedIndicator_DragRequested;
        }

        SyncChildren();
    }

    /// <summary>
    /// The callout the pointer is over, for the resize hover feedback.
    /// </summary>
    public IndicatorVisual? HoveredCallout
    {
        // Only the first entry is exposed, because the setter always wraps a single visual.
        get => _calloutResizeIndicator?.Content.FirstOrDefault();
        set
        {
            // Record equality decides "unchanged", so an equal visual does not rebuild the
            // indicator.
            if (_calloutResizeIndicator?.Content.FirstOrDefault() == value)
            {
                return;
            }

            if (_calloutResizeIndicator is { } existing)
            {
                existing.DragRequested -= SelectedIndicator_DragRequested;
            }

            // A non-null callout is wrapped as a one-element collection.
            _calloutResizeIndicator = value is null ? null : new CalloutResizeIndicator([value], _geometryTransform);

            if (_calloutResizeIndicator is { } created)
            {
                created.DragRequested += SelectedIndicator_DragRequested;
            }

            SyncChildren();
        }
    }

    /// <summary>
    /// Re-renders the hover outline from freshly-measured geometry without rebuilding
    /// it (which would drop an in-flight handle drag).
    /// </summary>
    public void UpdateHoveredCalloutGeometry(IndicatorVisual? content)
    {
        // A null value is ignored and does not clear the indicator.
        if (content is not null)
        {
            var visual = content;

            if (_calloutResizeIndicator is { } indicator && indicator.CanUpdateTo([visual]))
            {
                indicator.UpdateGeometry([visual]);
            }
        }
    }

    /// <summary>
    /// The visual the pane layout editor targets.
    /// </summary>
    public IndicatorVisual? PaneLayoutEdit => _paneLayoutIndicator?.Content.FirstOrDefault();

    /// <summary>
    /// Replaces the pane layout editor unless both the target and the appearance are unchanged.
    /// </summary>
    public void SetPaneLayoutEdit(IndicatorVisual? value, PaneIndicatorAppearance appearance)
    {
        if (_paneLayoutIndicator?.Content.FirstOrDefault() == value
            && Equals(_paneLayoutIndicator?.Appearance, appearance))
        {
            return;
        }

        // The old editor is always detached, even when the new value is null.
        DetachPaneLayoutEdit();

        if (value is not null)
        {
            // `AsImmutableArray` wraps the one-element array as it is, without copying it.
            _paneLayoutIndicator = new(
                ImmutableCollectionsMarshal.AsImmutableArray([value]),
                appearance,
                _geometryTransform);
            _paneLayoutIndicator.DragRequested += SelectedIndicator_DragRequested;
            _paneLayoutIndicator.ExitRequested += PaneLayoutIndicator_ExitRequested;
        }

        SyncChildren();
        // Focus is requested after `SyncChildren` has placed the editor in `Children`. After a
        // clear, `?.` skips it.
        _paneLayoutIndicator?.Focus();
    }

    /// <summary>
    /// Re-renders the edit outline from freshly-measured bounds without rebuilding it
    /// (which would steal focus).
    /// </summary>
    public void UpdatePaneLayoutEditGeometry(IndicatorVisual? content)
    {
        if (content is not null)
        {
            var visual = content;

            if (_paneLayoutIndicator is { } indicator && indicator.CanUpdateTo([visual]))
            {
                indicator.UpdateGeometry([visual]);
            }
        }
    }

    /// <summary>
    /// A changed hover value makes a new hover indicator; hover indicators carry no event handlers.
    /// </summary>
    public IndicatorVisual? Hovered
    {
        get => _hoveredIndicator?.Content;
        set
        {
            if (_hoveredIndicator?.Content == value)
            {
                return;
            }

            _hoveredIndicator = value is null ? null : new HoverIndicator(value, _geometryTransform);
            SyncChildren();
        }
    }

    /// <summary>
    /// Placement is rebuilt only when the appearance differs by `Equals`; null removes it.
    /// </summary>
    public IndicatorAppearance? Indicator
    {
        get => _placementIndicator?.Appearance;
        set
        {
            if (Equals(_placementIndicator?.Appearance, value))
            {
                return;
            }

            _placementIndicator = value is null ? null : new PlacementIndicator(value, _geometryTransform);
            SyncChildren();
        }
    }

    public IScaleTranslateMatrix GeometryTransform
    {
        get => _geometryTransform;
        set
        {
            // The indicators are rebuilt only when `PropertyHelper.Set` reports that the stored
            // transform changed.
            if (!PropertyHelper.Set(ref _geometryTransform, value))
            {
                return;
            }

            SetGeometryTransform(value);
        }
    }
}
