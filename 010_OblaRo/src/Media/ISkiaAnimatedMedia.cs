namespace OblaRo.Media;

using System;
using SkiaSharp;

/// <summary>
/// Defines a Skia image data source.
/// </summary>
public interface ISkiaImageData : IDisposable
{
    /// <summary>Gets the image width.</summary>
    int Width { get; }

    /// <summary>Gets the image height.</summary>
    int Height { get; }

    /// <summary>Gets the SkiaSharp image for rendering.</summary>
    SKImage Image { get; }
}

/// <summary>
/// Defines a Skia-specific image media asset backed by a SkiaSharp data source.
/// </summary>
public interface ISkiaImageMedia : IImageMedia
{
    /// <summary>Gets the Skia data backing the media.</summary>
    new ISkiaImageData Data { get; }
}
