/*
 * Previews exhibit sticker settings as a WPF bitmap: a sticker is built from the settings, its
 * labels get sample values, and it is rendered at twice its size through a SkiaSharp surface over
 * the locked back buffer. Label media comes from CanvasContext, a dependency property on this
 * Freezable so it can take a binding.
 */
#region using

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Shapes;
using OblaRo.Settings;
using OblaRo.Spatial;
using SkiaSharp;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	public sealed class ExhibitStickerSettingsToBitmapSourceConverter : Freezable, IValueConverter
	{
		/// <summary>
		/// </summary>
		public static readonly DependencyProperty CanvasContextProperty = DependencyProperty.Register("CanvasContext", typeof(ICanvasContext), typeof(ExhibitStickerSettingsToBitmapSourceConverter), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

		#region IValueConverter Members

		/// <summary>
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (!(value is ExhibitStickerSettings settings))
				return null;

			ICanvasContext context = CanvasContext;
			// Without a context no preview is made and the binding gets null.
			if (context is null)
				return null;

			// Sizes the sticker from the settings, then copies the remaining settings onto it.
			ExhibitSticker exhibitSticker = new ExhibitSticker(new Rectangle(settings.Size));
			settings.CopyTo(exhibitSticker, false);
			// Labels get fixed sample values, including the text Case Name, so previews differ
			// only by settings and fields.
			exhibitSticker.FillLabels(1, null, "Case Name", 1f, settings.Fields, context.MediaProvider);

			Extent shapeBounds = exhibitSticker.Shape.Bounds;

			// The bounds are truncated, doubled and given one extra pixel: a 50.5 by 20 sticker
			// gives 101 by 41 pixels.
			SKImageInfo skInfo = new(
				(int)shapeBounds.Width * 2 + 1,
				(int)shapeBounds.Height * 2 + 1,
				SKColorType.Bgra8888,
				SKAlphaType.Premul);

			System.Windows.Media.Imaging.WriteableBitmap outputBitmap = new(
				skInfo.Width,
				skInfo.Height,
				96,
				96,
				PixelFormats.Bgra32,
				null);

			// A lock not gained within 10 ms leaves the bitmap blank, but it is still returned.
			if (outputBitmap.TryLock(new Duration(TimeSpan.FromMilliseconds(10))))
			{
				try
				{
					using (SKSurface skSurface = SKSurface.Create(skInfo, outputBitmap.BackBuffer,
								outputBitmap.BackBufferStride))
					{
						Spatial.Vector scaleOffset = -shapeBounds.TopLeft.ToVector();
						if (exhibitSticker.Style is StrokedStyle {Stroke: { } stroke})
							scaleOffset.Translate(-stroke.Thickness, -stroke.Thickness);

						ScaleTranslateMatrix matrix = new ScaleTranslateMatrix(new Spatial.Vector(2), scaleOffset);
						skSurface.Canvas.SetMatrix(matrix);

						SkiaDrawingParameters skiaParameters = new SkiaDrawingParameters {ForceAll = true, ApplyTextLayoutOffset = false};
						skSurface.Canvas.Draw(exhibitSticker, skiaParameters);
					}

					// Marking the full area dirty makes WPF show the pixels Skia wrote into the
					// back buffer.
					outputBitmap.AddDirtyRect(new Int32Rect(0, 0, skInfo.Width, skInfo.Height));
				}
				finally
				{
					outputBitmap.Unlock();
				}
			}

			return outputBitmap;
		}

		/// <summary>
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		#endregion

		#region Push Proxy

		/// <summary>
		/// </summary>
		public ICanvasContext CanvasContext
		{
			get => (ICanvasContext)GetValue(CanvasContextProperty);
			set => SetValue(CanvasContextProperty, value);
		}

		#endregion

		#region Freezable Overrides

		/// <summary>
		///     Creates a new changeable copy of the source object.
		/// </summary>
		/// <returns></returns>
		protected override Freezable CreateInstanceCore()
		{
			// Freezable clones are created through this method, so it must return this same type.
			return new ExhibitStickerSettingsToBitmapSourceConverter();
		}

		#endregion
	}
}
