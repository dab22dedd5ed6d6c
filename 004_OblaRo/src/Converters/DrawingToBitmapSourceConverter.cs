/*
 * Renders a CanvasDrawing at twice its size into a new WPF bitmap through SkiaSharp. A Skia
 * surface is laid over the bitmap's back buffer while it is locked, the drawing is painted through
 * a scale-and-shift matrix, and the whole area is marked dirty before unlocking.
 */
#region using

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OblaRo.Drawing;
using OblaRo.Spatial;
using SkiaSharp;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	public sealed class DrawingToBitmapSourceConverter : IValueConverter
	{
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
			if (!(value is CanvasDrawing drawing))
				return null;

			Extent shapeBounds = drawing.Shape.Bounds;

			// The bounds are truncated, doubled and given one extra pixel: a 10.6 by 4 shape gives
			// 21 by 9 pixels.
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

			// If the lock is not won within 10 ms nothing is drawn and the blank bitmap is still
			// returned.
			if (outputBitmap.TryLock(new Duration(TimeSpan.FromMilliseconds(10))))
			{
				try
				{
					using (SKSurface skSurface = SKSurface.Create(skInfo, outputBitmap.BackBuffer,
								outputBitmap.BackBufferStride))
					{
						// Moves the bounds' top-left corner to the origin, with a further
						// stroke-thickness shift when the style has a stroke.
						Spatial.Vector scaleOffset = -shapeBounds.TopLeft.ToVector();
						if (drawing.Style is StrokedStyle {Stroke: { } stroke})
							scaleOffset.Translate(-stroke.Thickness, -stroke.Thickness);

						ScaleTranslateMatrix matrix = new ScaleTranslateMatrix(new Spatial.Vector(2), scaleOffset);
						skSurface.Canvas.SetMatrix(matrix);

						SkiaDrawingParameters skiaParameters = new SkiaDrawingParameters {ForceAll = true, ApplyTextLayoutOffset = false};
						skSurface.Canvas.Draw(drawing, skiaParameters);
					}

					// Without marking the area dirty, WPF would not show the pixels Skia wrote
					// into the back buffer.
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
	}
}
