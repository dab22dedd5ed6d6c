// Stand-in for Infragistics' WPF dock manager (not served here): lays its child panes out side by
// side (vertical splitter bars) or one above the other (horizontal bars), sharing the room by their
// relative sizes, with a splitter between each two shown children.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace Infragistics.Windows.DockManager;

[ContentProperty(nameof(Panes))]
public class SplitPane : FrameworkElement
{
	public static readonly DependencyProperty SplitterOrientationProperty = DependencyProperty.Register(
		nameof(SplitterOrientation), typeof(Orientation), typeof(SplitPane),
		new FrameworkPropertyMetadata(Orientation.Vertical, FrameworkPropertyMetadataOptions.AffectsMeasure));

	/// <summary>The share of its split pane a child takes, against its siblings.</summary>
	internal static readonly DependencyProperty RelativeSizeProperty = DependencyProperty.RegisterAttached(
		"RelativeSize", typeof(double), typeof(SplitPane), new PropertyMetadata(1.0, (d, _) => XamDockManager.NotifyStructureChanged(d)));

	private readonly VisualOnlyGrid _grid = new();
	private readonly List<SplitPaneSplitter> _splitters = [];
	private readonly List<FrameworkElement> _children = [];
	private string _arrangementKey = string.Empty;

	public SplitPane()
	{
		var panes = new PaneCollection<FrameworkElement>();
		panes.CollectionChanged += OnPanesChanged;
		Panes = panes;
		AddVisualChild(_grid);
	}

	public ObservableCollection<FrameworkElement> Panes { get; }

	public Orientation SplitterOrientation
	{
		get => (Orientation)GetValue(SplitterOrientationProperty);
		set => SetValue(SplitterOrientationProperty, value);
	}

	/// <summary>The dock manager whose Panes hold this split pane; null for nested split panes.</summary>
	internal XamDockManager? OwnerDockManager { get; set; }

	/// <summary>Where the floating window of this root split pane was last put, in screen units.</summary>
	internal Point? FloatingLocation { get; set; }

	internal Size FloatingSize { get; set; } = new(300, 200);

	internal static double GetRelativeSize(DependencyObject element) => (double)element.GetValue(RelativeSizeProperty);

	internal static void SetRelativeSize(DependencyObject element, double value) =>
		element.SetValue(RelativeSizeProperty, double.IsFinite(value) && value > 0 ? value : 1.0);

	protected override IEnumerator LogicalChildren => _children.GetEnumerator();

	protected override int VisualChildrenCount => 1;

	protected override Visual GetVisualChild(int index) =>
		index == 0 ? _grid : throw new ArgumentOutOfRangeException(nameof(index));

	protected override Size MeasureOverride(Size availableSize)
	{
		UpdateArrangement();
		_grid.Measure(availableSize);
		return XamDockManager.HasContent(this) ? _grid.DesiredSize : default;
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		_grid.Arrange(new Rect(finalSize));
		return finalSize;
	}

	/// <summary>Asks for the grid rows or columns to be worked out again.</summary>
	internal void InvalidateArrangement()
	{
		InvalidateMeasure();
		_grid.InvalidateMeasure();
	}

	private void OnPanesChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		foreach (var removed in _children.Except(Panes).ToList())
		{
			_children.Remove(removed);
			_grid.Children.Remove(removed);
			RemoveLogicalChild(removed);
		}

		foreach (var added in Panes.Except(_children).ToList())
		{
			_children.Add(added);
			AddLogicalChild(added);
			_grid.Children.Add(added);
		}

		XamDockManager.NotifyStructureChanged(this);
	}

	/// <summary>
	/// Children are placed by their row or column, so a change never takes a child out of the
	/// visual tree; definitions are rebuilt only when the arrangement changed.
	/// </summary>
	private void UpdateArrangement()
	{
		var children = Panes.ToList();
		var sideBySide = SplitterOrientation == Orientation.Vertical;
		var shown = children.Select(XamDockManager.HasContent).ToList();
		var key = string.Join(";", children.Select((c, i) => $"{c.GetHashCode()}:{shown[i]}:{GetRelativeSize(c)}")) + sideBySide;
		if (key == _arrangementKey)
			return;

		_arrangementKey = key;
		_grid.ColumnDefinitions.Clear();
		_grid.RowDefinitions.Clear();

		while (_splitters.Count < Math.Max(children.Count - 1, 0))
		{
			var splitter = new SplitPaneSplitter();
			_splitters.Add(splitter);
			_grid.Children.Add(splitter);
		}

		for (var i = 0; i < children.Count; i++)
		{
			var length = shown[i] ? new GridLength(GetRelativeSize(children[i]), GridUnitType.Star) : new GridLength(0);
			AddDefinition(sideBySide, length);
			Place(children[i], sideBySide, 2 * i);

			if (i == children.Count - 1)
				break;

			// A bar stands after a shown child when a shown child follows it.
			var next = shown.FindIndex(i + 1, s => s);
			var splitter = _splitters[i];
			splitter.BarOrientation = sideBySide ? Orientation.Vertical : Orientation.Horizontal;
			splitter.SetBarOrientation(splitter.BarOrientation);
			splitter.Before = shown[i] && next > 0 ? children[i] : null;
			splitter.After = splitter.Before is null ? null : children[next];
			splitter.Visibility = splitter.Before is null ? Visibility.Collapsed : Visibility.Visible;
			AddDefinition(sideBySide, GridLength.Auto);
			Place(splitter, sideBySide, 2 * i + 1);
		}

		for (var i = Math.Max(children.Count - 1, 0); i < _splitters.Count; i++)
		{
			_splitters[i].Visibility = Visibility.Collapsed;
			_splitters[i].Before = _splitters[i].After = null;
		}
	}

	private void AddDefinition(bool sideBySide, GridLength length)
	{
		if (sideBySide)
			_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = length });
		else
			_grid.RowDefinitions.Add(new RowDefinition { Height = length });
	}

	private static void Place(UIElement element, bool sideBySide, int index)
	{
		Grid.SetColumn(element, sideBySide ? index : 0);
		Grid.SetRow(element, sideBySide ? 0 : index);
	}
}
