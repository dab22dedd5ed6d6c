/*
 * Renders a canvas through a WPF VisualBrush over the canvas visual, and tears down an off-screen
 * buffer window that holds that visual. RefreshBrush first titles any existing buffer window with
 * the resolution and scale. It then, on the canvas dispatcher, either resizes the current brush's
 * viewbox or builds a new brush. DestroyBuffer detaches and closes the window on the dispatcher
 * and logs any fault under the user interface aspect.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OblaRo.Controls;
using OblaRo.Controls.Drawing;
using OblaRo.Extensions;
using OblaRo.Printing;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using Window = System.Windows.Window;

namespace OblaRo.Drawing;

[ServiceRegistration(CreationPolicy.NonShared, typeof(IWpfCanvasRenderer), typeof(IPrintCanvasRenderer), typeof(ICanvasRenderer))]
public class WindowedCanvasRenderer : WpfCanvasRenderer, IPrintCanvasRenderer
{
	private bool _isCreatingBuffer = false;
	private bool _isDestroyingBuffer = false;
	private Window? _buffer = null;

	/// <inheritdoc/>
	public WindowedCanvasRenderer(ICanvasList owner) : base(owner)
	{
	}
	/// <inheritdoc/>
	protected override async Task RefreshBrush()
	{
		var scale = this.CanvasContext.ResolutionScale;
		var resolution = this.CanvasContext.Resolution;
		var buffer = _buffer;
		var visual = this.Visual;

		if (buffer is not null)
		{
			// For a 1920x1080 resolution at scale 1.5, both sides get group separators and the
			// scale shows as the whole percentage 150.
			var title = $"{Resources.App_Name} Buffer: {resolution.Width:N0}x{resolution.Height:N0} @ {scale:P0} {this}";
			buffer.Title = title;
		}

		if (visual is not null)
		{
			await this.CanvasContext.Dispatcher.InvokeAsyncChecked(() =>
			{
				// An existing VisualBrush only gets its viewbox resized. A new brush is built only
				// when none is set, with absolute units so the viewbox is in the visual's own
				// coordinates rather than fractions of its bounds.
				if (this.Brush is VisualBrush visualBrush)
				{
					visualBrush.Viewbox = new System.Windows.Rect(0, 0, resolution.Width, resolution.Height);
					return;
				}
				
				var brush = visualBrush = new VisualBrush(visual)
				{
					Viewbox = new System.Windows.Rect(0, 0, resolution.Width, resolution.Height),
					ViewboxUnits = BrushMappingMode.Absolute,
				};
		
				_ = brush.CanFreeze;
				this.Brush = brush;

			}, CancellationToken.None);
		}
	}
	/// <inheritdoc/>
	protected override void CreateBuffer()
	{
		throw new InvalidOperationException("Renderer deprecated.");
	}
	/// <inheritdoc/>
	protected override void DestroyBuffer()
	{
		_ = Threading.DispatcherExtensions.InvokeAsyncChecked(this.CanvasContext.Dispatcher, () =>
		{
			// Skips the teardown while a create or destroy is already under way; the finally block
			// resets the flag even if closing throws.
			if (_isCreatingBuffer || _isDestroyingBuffer)
				return;
				
			try
			{
				_isDestroyingBuffer = true;
				var buffer = _buffer;
				// The field is cleared first, so a later call finds no buffer and does nothing.
				_buffer = null;
				if (buffer is not null)
				{
					if (buffer.Content is VisualElement element)
					{
						// The container is marked detached before it is removed from the element.
						if (element.Child is CanvasContainerVisual { IsAttached: true } canvasContainer)
							canvasContainer.IsAttached = false;

						element.Child = null;
					}

					buffer.Content = null;

					if (buffer.IsLoaded)
						buffer.Close();
				}
			}
			finally
			{
				_isDestroyingBuffer = false;
			}

		}, CancellationToken.None).HandleFaulted(Logging.LogAspect.UserInterface);
	}
}
