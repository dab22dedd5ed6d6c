/*
 * Keeps a list of decoded Skia images for one media item and serves the newest one for saving,
 * editing and reading. OpenInternal runs OpenInternal2 as a task. That method decodes the source
 * unless the newest held image already meets DesiredVerticalResolution. It shrinks images that are
 * far taller than needed, appends the result to _images and sets Resolution. Save, Edit and Data
 * each need a reference hold from TryHoldReferenceIfAny and read the last entry of _images under
 * SyncLock. CloseInternal disposes and clears every entry under the same lock.
 */
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;

namespace OblaRo.Media;

[ServiceRegistration(CreationPolicy.Any, typeof(ISkiaImageMedia), typeof(IImageMedia))]
public class SkiaImageMedia : ImageMedia, ISkiaImageMedia
{
	public SkiaImageMedia(IImageParameters parameters, IMediaContext mediaContext)
		: base(parameters, mediaContext)
	{
	}

	public override void Save(Stream destination)
	{
		// Without a reference hold this throws before touching any image; the hold's async release
		// in finally is not awaited, and its faults go to HandleFaulted.
		if (!TryHoldReferenceIfAny(out var holdDisposable))
			throw new ReferenceRequiredException();
		try
		{
			var image = Data?.Image; Guard.IsNotNull(image);
			using var data = image.Encode();
			data.SaveTo(destination);
		}
		finally
		{
			holdDisposable.DisposeAsync().HandleFaulted();
		}
	}

	public override void Edit(Action<IImageContext> edit)
	{
		if (!TryHoldReferenceIfAny(out var holdDisposable))
			throw new ReferenceRequiredException();
		try
		{
			// CloseInternal disposes images under this same lock, so it cannot dispose the image
			// taken here while the edit callback is still running.
			using (SyncLock.Lock())
			{
				var image = Data?.Image; Guard.IsNotNull(image);
				using var context = new SkiaImageContext(image);
				edit(context);
			}
		}
		finally
		{
			holdDisposable.DisposeAsync().HandleFaulted();
		}
	}

	protected override Task OpenInternal(IExecutionStatus status)
	{
		return TaskHelper.InvokeAndReturnAsTask(OpenInternal2, status);
	}

	/// <summary>
	/// An open is a no-op when enough resolution is already held; otherwise it adds a new entry
	/// rather than replacing one, so Data then returns the new image.
	/// </summary>
	private void OpenInternal2(IExecutionStatus status)
	{
		SKImage? image;

		using (var locker = SyncLock.Lock())
			image = _images.LastOrDefault()?.Image;

		var resultHeight = DesiredVerticalResolution;
		// For example, a held 1080-row image with a desired 720 rows returns at once without
		// reading the source.
		if (image != null && image.Height >= DesiredVerticalResolution)
			return;

		Raster? raster = null;

		var source = Parameters.Source;
		var path = source.Path;
		// Only a path the file manager reports as a file is loaded; for anything else raster stays
		// null and the guard below throws.
		if (MediaContext.FileManager.IsFile(path))
			raster = source.GetImage(Parameters, resultHeight, status.CancellationToken);

		Guard.IsNotNull(raster);

		using (raster)
		{
			try
			{
				image = SKImage.FromEncodedData(raster.Stream);
				if (image == null)
					throw new Exception("SKImage.FromEncodedData(Stream) returned null.");
			}
			catch (Exception ex)
			{
				// Both a decoder exception and a null result surface to callers as a
				// MediaException carrying the cause.
				throw new MediaException("Failed to decode image stream.", ex);
			}

			// snapshot actual decoded resolution
			var streamWidth = image.Width;
			var streamHeight = image.Height;
			var streamResolution = new SizeI(streamWidth, streamHeight);

			// A smaller size is only chosen when the decode exceeds the target by more than 360
			// rows. With target 720 and aspect ratio 1.5, a 3000-row decode gives width 1080, and
			// 1080x720 is mapped to the nearest media resolution. A 1000-row decode is kept as is.
			if (streamHeight > (resultHeight + 360))
			{
				var width = (resultHeight * streamResolution.Aspect.Ratio).ToInt32();
				var desiredResolution = new SizeI(width, resultHeight);
				streamResolution = MediaContext.GetNearestMediaResolution(desiredResolution);
			}

			// resize for memory as well as to match raster image size
			if (streamHeight > streamResolution.Height)
			{
				// The original is disposed once its resized copy exists, and width and height are
				// re-read so Resolution describes the stored image.
				var resizedImage = image.Resize(streamResolution);
				image.Dispose();
				image = resizedImage;
				streamWidth = image.Width;
				streamHeight = image.Height;
			}

			using (var locker = SyncLock.Lock())
			{
				// The SkiaImageData entry owns the SKImage from here on; CloseInternal is what
				// disposes it.
				var imageData = new SkiaImageData(image);
				_images.Add(imageData);
			}
			Guard.IsGreaterThanAndNotEquivalent(streamWidth, nameof(streamWidth), 0);
			Guard.IsGreaterThanAndNotEquivalent(streamHeight, nameof(streamHeight), 0);
			Resolution = new SizeI(streamWidth, streamHeight);
		}

		Guard.IsNotNull(image);

		var bmpWidth = image.Width;
		var bmpHeight = image.Height;
		Guard.IsBetween(1, int.MaxValue, bmpWidth, nameof(bmpWidth));
		Guard.IsBetween(1, int.MaxValue, bmpHeight, nameof(bmpHeight));

	}

	protected override Task CloseInternal()
	{
		using (SyncLock.Lock())
		{
			foreach (var imageData in _images)
				imageData.Dispose();
			_images.Clear();
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Returns the most recently added entry; the guard throws if nothing has been opened or the
	/// list was cleared by CloseInternal.
	/// </summary>
	public ISkiaImageData Data
	{
		get
		{
			if (!TryHoldReferenceIfAny(out var holdDisposable))
				throw new ReferenceRequiredException();
			try
			{
				using (SyncLock.Lock())
				{
					var image = _images.LastOrDefault(); Guard.IsNotNull(image);
					return image;
				}
			}
			finally
			{
				holdDisposable.DisposeAsync().HandleFaulted();
			}
		}
	}

	private class SkiaImageContext : SkiaImageData, IImageContext
	{
		/// <summary>
		/// Allocates a second image of the same size with SKImageInfo's default color type and
		/// copies the source pixels into its pixmap. All pixel reads and writes of this context
		/// then go to that copy.
		/// </summary>
		public SkiaImageContext(SKImage image)
			: base(SKImage.Create(new SKImageInfo(image.Width, image.Height)))
		{
			Guard.IsBetween(1, int.MaxValue, Width, nameof(Width));
			Guard.IsBetween(1, int.MaxValue, Height, nameof(Height));

			PixelCount = Width * Height;
			Pixmap = Image.PeekPixels();

			image.ReadPixels(Pixmap);
		}

		public SKPixmap Pixmap { get; }

		public int PixelCount { get; }

		public Color GetPixel(int x, int y)
		{
			using (SyncLock.Lock())
			{
				var color = Pixmap.GetPixelColor(x, y);
				return new Color(color.Alpha, color.Red, color.Green, color.Blue);
			}
		}

		/// <summary>Pixels are indexed row by row: index = y * Width + x.</summary>
		public Color GetPixel(int index) => GetPixel(index % Width, index / Width);

		public Color[] GetAllPixels()
		{
			var colors = new Color[PixelCount];
			for (var i = 0; i < colors.Length; i++)
				colors[i] = GetPixel(i);
			return colors;
		}

		/// <summary>
		/// Uses the same row-major mapping as GetPixel(int): with Width 100, index 250 is x 50, y
		/// 2, written by erasing a 1x1 rectangle.
		/// </summary>
		public void SetPixel(int index, Color color)
		{
			using (SyncLock.Lock())
				Pixmap.Erase(ToSKColor(color), SKRectI.Create(index % Width, index / Width, 1, 1));
		}

		public void SetAllPixels(Color color)
		{
			using (SyncLock.Lock())
				Pixmap.Erase(ToSKColor(color));
		}

		/// <summary>Takes the colors in the order <see cref="GetAllPixels"/> gives them.</summary>
		public void SetAllPixels(Color[] colors)
		{
			Guard.IsTrue(colors.Length == PixelCount);
			for (var i = 0; i < colors.Length; i++)
				SetPixel(i, colors[i]);
		}

		/// <summary>
		/// Color stores alpha, red, green, blue, while SKColor takes red, green, blue, alpha, so
		/// the channels are reordered here.
		/// </summary>
		private static SKColor ToSKColor(Color color) => new(color.R, color.G, color.B, color.A);

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			if (disposing)
				Pixmap?.Dispose();
		}
	}

	/// <summary>
	/// Owns its SKImage and rejects zero-sized images at construction; disposing the data disposes
	/// the image.
	/// </summary>
	private class SkiaImageData : DisposableObject, ISkiaImageData
	{
		public SkiaImageData(SKImage image)
		{
			Width = image.Width;
			Height = image.Height;

			Guard.IsBetween(1, int.MaxValue, Width, nameof(Width));
			Guard.IsBetween(1, int.MaxValue, Height, nameof(Height));

			Image = image;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			if (disposing)
				Image?.Dispose();
		}

		public int Width { get; }

		public int Height { get; }

		public SKImage Image { get; }
	}

	/// <summary>
	/// Entries are in open order, so the last one is always the current image.
	/// </summary>
	private readonly List<ISkiaImageData> _images = [];
}
