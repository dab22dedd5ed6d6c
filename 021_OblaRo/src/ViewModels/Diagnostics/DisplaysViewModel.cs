/*
 * Keeps a layout area matched to the combined pixel bounds of all presentation displays. Whenever
 * the layout's width or height changes, or the display set changes while the view is shown, it
 * recomputes LayoutPadding so that content with the displays' aspect ratio sits centered. The
 * display event is attached on appear and detached on disappear.
 */
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.ViewModels.Diagnostics;

[Service(
	CreationPolicy.Singleton,
	typeof(IDisplaysViewModel))]
public class DisplaysViewModel : DockableViewModelBase, IDisplaysViewModel
{
	public DisplaysViewModel(IViewModelContext viewModelContext)
		: base(viewModelContext)
	{
		DisplayName = "Displays";
	}
	protected override void OnViewAppeared()
	{
		base.OnViewAppeared();
		NavigationService.Presentation.DisplaysChanged += HandleDisplaysCollectionChanged;
		UpdateLayoutPadding();
	}
	protected override void OnViewDisappeared()
	{
		NavigationService.Presentation.DisplaysChanged -= HandleDisplaysCollectionChanged;
		base.OnViewDisappeared();
	}
	private void UpdateLayoutPadding()
	{
		ExtentI presBounds = NavigationService.Presentation.Displays.GetPixelBounds();
		var layoutSize = new Size(LayoutWidth, LayoutHeight);
		if (layoutSize.Aspect > presBounds.Aspect)
		{
			// Example: a 1000x500 layout with displays of ratio 1.6 gets (1000 - 500 * 1.6) / 2 =
			// 100 in the first Thickness value.
			LayoutPadding = new Thickness(
				(LayoutWidth - (LayoutHeight * presBounds.Aspect.Ratio)) / 2f,
				0f);
		}
		else
		{
			// Example: an 800x800 layout with displays of ratio 1.6 gets (800 - 800 / 1.6) / 2 =
			// 150 in the second Thickness value.
			LayoutPadding = new Thickness(
				0f,
				(LayoutHeight - (LayoutWidth / presBounds.Aspect.Ratio)) / 2f);
		}
	}
	private void HandleDisplaysCollectionChanged(object? sender, EventArgs e)
	{
		UpdateLayoutPadding();
	}
	private float _totalHeight;
	private float _totalWidth;
	private float _layoutHeight;
	private float _layoutWidth;
	private Thickness _layoutPadding;
	public Thickness LayoutPadding
	{
		get => _layoutPadding;
		set => this.Notifier.SetProperty(ref _layoutPadding, value);
	}
	public float LayoutWidth
	{
		get => _layoutWidth;
		set
		{
			if (this.Notifier.SetProperty(ref _layoutWidth, value))
			{
				UpdateLayoutPadding();
				OnPropertyChanged();
			}
		}
	}
	public float LayoutHeight
	{
		get => _layoutHeight;
		set
		{
			if (this.Notifier.SetProperty(ref _layoutHeight, value))
			{
				UpdateLayoutPadding();
				OnPropertyChanged();
			}
		}
	}
	public float TotalWidth
	{
		get => _totalWidth;
		set => this.Notifier.SetProperty(ref _totalWidth, value);
	}
	public float TotalHeight
	{
		get => _totalHeight;
		set => this.Notifier.SetProperty(ref _totalHeight, value);
	}
}
