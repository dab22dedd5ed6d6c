using System;
using System.Linq;
using OblaRo.Drawing;

namespace OblaRo.Media;

/// <summary>
///     Represents an abstract image access context for manipulating image pixels.
/// </summary>
public interface IImageContext : IDisposable
{
    /// <summary>
    ///     Gets the color of the pixel at the x and y coordinates.
    /// </summary>
    Color GetPixel(int x, int y);

    /// <summary>
    ///     Gets the color of the pixel at the specified array index.
    ///     This assumes a contiguous array of color values.
    /// </summary>
    Color GetPixel(int index);

    /// <summary>
    ///     Gets all the pixels.
    /// </summary>
    Color[] GetAllPixels();

    /// <summary>
    ///     Sets the pixel.
    /// </summary>
    /// <param name="index">The index.</param>
    /// <param name="color">The color.</param>
    void SetPixel(int index, Color color);

    /// <summary>
    ///     Sets all pixels.
    /// </summary>
    /// <param name="color">The color.</param>
    void SetAllPixels(Color color);

    /// <summary>
    ///     Sets all pixels using an enumeration of colors. The
    ///     array of colors were obtained from <see cref="GetAllPixels"/>
    /// </summary>
    /// <param name="colors">The colors.</param>
    void SetAllPixels(Color[] colors);

    /// <summary>
    ///     Gets the width.
    /// </summary>
    /// <value>The width.</value>
    int Width { get; }

    /// <summary>
    ///     Gets the height.
    /// </summary>
    /// <value>The height.</value>
    int Height { get; }
}
