// Stand-in for gong-wpf-dragdrop (not served here): the attached properties that make an element a
// drag source (IsDragSource, DragHandler) or a drop target (IsDropTarget, DropHandler). A drag
// starts when the mouse, pressed on an item, moves past the system drag distance; it runs through
// System.Windows.DragDrop, and the drop target's adorner shows while the drag is over it.
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace GongSolutions.Wpf.DragDrop;

public static class DragDrop
{
	public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
		"IsDragSource", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false, OnIsDragSourceChanged));

	public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
		"IsDropTarget", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false, OnIsDropTargetChanged));

	public static readonly DependencyProperty DragHandlerProperty = DependencyProperty.RegisterAttached(
		"DragHandler", typeof(IDragSource), typeof(DragDrop));

	public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
		"DropHandler", typeof(IDropTarget), typeof(DragDrop));

	/// <summary>The press a drag may start from, until the mouse moves far enough or is released.</summary>
	private static DragInfo? _pendingDrag;

	/// <summary>The drag running now, when it started in this application.</summary>
	private static DragInfo? _currentDrag;

	private static DropTargetAdorner? _adorner;

	/// <summary>The format dragged data is carried in unless the drag sets its own.</summary>
	public static DataFormat DataFormat { get; } = DataFormats.GetDataFormat("GongSolutions.Wpf.DragDrop");

	public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);

	public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);

	public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);

	public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);

	public static IDragSource? GetDragHandler(UIElement target) => (IDragSource?)target.GetValue(DragHandlerProperty);

	public static void SetDragHandler(UIElement target, IDragSource? value) => target.SetValue(DragHandlerProperty, value);

	public static IDropTarget? GetDropHandler(UIElement target) => (IDropTarget?)target.GetValue(DropHandlerProperty);

	public static void SetDropHandler(UIElement target, IDropTarget? value) => target.SetValue(DropHandlerProperty, value);

	private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not UIElement element)
			return;

		element.PreviewMouseLeftButtonDown -= OnDragSourceMouseDown;
		element.PreviewMouseMove -= OnDragSourceMouseMove;
		element.PreviewMouseLeftButtonUp -= OnDragSourceMouseUp;
		if (e.NewValue is true)
		{
			element.PreviewMouseLeftButtonDown += OnDragSourceMouseDown;
			element.PreviewMouseMove += OnDragSourceMouseMove;
			element.PreviewMouseLeftButtonUp += OnDragSourceMouseUp;
		}
	}

	private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not UIElement element)
			return;

		element.DragEnter -= OnDragEnter;
		element.DragOver -= OnDragOver;
		element.DragLeave -= OnDragLeave;
		element.Drop -= OnDrop;
		element.AllowDrop = e.NewValue is true;
		if (e.NewValue is true)
		{
			element.DragEnter += OnDragEnter;
			element.DragOver += OnDragOver;
			element.DragLeave += OnDragLeave;
			element.Drop += OnDrop;
		}
	}

	private static void OnDragSourceMouseDown(object sender, MouseButtonEventArgs e)
	{
		// A double click, or a press on a scroll bar, starts no drag.
		_pendingDrag = e.ClickCount == 1 && !IsInScrollBar(e.OriginalSource as DependencyObject)
			? new DragInfo(sender, e)
			: null;
	}

	private static void OnDragSourceMouseUp(object sender, MouseButtonEventArgs e) => _pendingDrag = null;

	private static void OnDragSourceMouseMove(object sender, MouseEventArgs e)
	{
		if (_pendingDrag is not { } dragInfo || !ReferenceEquals(dragInfo.VisualSource, sender))
			return;

		if (e.LeftButton != MouseButtonState.Pressed)
		{
			_pendingDrag = null;
			return;
		}

		var offset = e.GetPosition(dragInfo.VisualSource) - dragInfo.DragStartPosition;
		if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
			&& Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
		{
			return;
		}

		_pendingDrag = null;
		// A source with no DragHandler starts no drag in this stub. gong-wpf-dragdrop falls back
		// to its default drag handler.
		if (GetDragHandler(dragInfo.VisualSource) is { } handler)
			RunDrag(handler, dragInfo);
	}

	private static void RunDrag(IDragSource handler, DragInfo dragInfo)
	{
		try
		{
			if (!handler.CanStartDrag(dragInfo))
				return;

			handler.StartDrag(dragInfo);
			if (dragInfo.Effects == DragDropEffects.None || dragInfo.Data is null)
				return;

			var dataObject = dragInfo.DataObject ?? new DataObject(dragInfo.DataFormat.Name, dragInfo.Data);
			_currentDrag = dragInfo;
			var result = dragInfo.DragDropHandler is { } run
				? run(dragInfo.VisualSource, dataObject, dragInfo.Effects)
				: System.Windows.DragDrop.DoDragDrop(dragInfo.VisualSource, dataObject, dragInfo.Effects);

			if (result == DragDropEffects.None)
				handler.DragCancelled();
			handler.DragDropOperationFinished(result, dragInfo);
		}
		catch (Exception exception) when (handler.TryCatchOccurredException(exception))
		{
		}
		finally
		{
			_currentDrag = null;
			RemoveAdorner();
		}
	}

	private static void OnDragEnter(object sender, DragEventArgs e)
	{
		// Here, and in the other drop events, a target with no DropHandler is left unhandled.
		// gong-wpf-dragdrop uses its default drop handler instead.
		if (GetDropHandler((UIElement)sender) is not { } handler)
			return;

		handler.DragEnter(new DropInfo(sender, e, _currentDrag));
		OnDragOver(sender, e);
	}

	private static void OnDragOver(object sender, DragEventArgs e)
	{
		if (GetDropHandler((UIElement)sender) is not { } handler)
			return;

		var dropInfo = new DropInfo(sender, e, _currentDrag) { Effects = DragDropEffects.None };
		handler.DragOver(dropInfo);
		e.Effects = dropInfo.Effects;
		// This stub only sets the effects and shows the drop target adorner. gong-wpf-dragdrop
		// also scrolls a scroll viewer under the mouse when the drag nears its edges.
		ShowAdorner(dropInfo);
		e.Handled = true;
	}

	private static void OnDragLeave(object sender, DragEventArgs e)
	{
		if (GetDropHandler((UIElement)sender) is not { } handler)
			return;

		RemoveAdorner();
		handler.DragLeave(new DropInfo(sender, e, _currentDrag));
		e.Handled = true;
	}

	private static void OnDrop(object sender, DragEventArgs e)
	{
		if (GetDropHandler((UIElement)sender) is not { } handler)
			return;

		RemoveAdorner();
		var dropInfo = new DropInfo(sender, e, _currentDrag) { Effects = DragDropEffects.None };
		handler.Drop(dropInfo);
		e.Effects = dropInfo.Effects;
		if (_currentDrag is { } dragInfo && GetDragHandler(dragInfo.VisualSource) is { } source)
			source.Dropped(dropInfo);
		e.Handled = true;
	}

	private static void ShowAdorner(DropInfo dropInfo)
	{
		var type = dropInfo.DropTargetAdorner;
		if (type is null || !typeof(DropTargetAdorner).IsAssignableFrom(type))
		{
			RemoveAdorner();
			return;
		}

		if (_adorner is { } current && current.GetType() == type && current.AdornedElement == dropInfo.VisualTarget)
		{
			current.DropInfo = dropInfo;
			current.InvalidateArrange();
			current.InvalidateVisual();
			return;
		}

		RemoveAdorner();
		if (AdornerLayer.GetAdornerLayer(dropInfo.VisualTarget) is { } layer)
		{
			_adorner = (DropTargetAdorner)Activator.CreateInstance(type, dropInfo.VisualTarget, dropInfo)!;
			layer.Add(_adorner);
		}
	}

	private static void RemoveAdorner()
	{
		if (_adorner is { } adorner)
		{
			_adorner = null;
			AdornerLayer.GetAdornerLayer(adorner.AdornedElement)?.Remove(adorner);
		}
	}

	private static bool IsInScrollBar(DependencyObject? element)
	{
		for (var node = element; node is not null; node = node is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(node) : null)
		{
			if (node is System.Windows.Controls.Primitives.ScrollBar)
				return true;
		}

		return false;
	}
}
