namespace OblaRo.Utils;

using System;
using SkiaSharp;

/// <summary>
/// Interface for a cached SKImage.
/// </summary>
public interface ICachedSKImage : IDisposable
{
    /// <summary>
    /// Gets the cached SKImage.
    /// </summary>
    SKImage Image { get; }
}

/// <summary>
/// Interface for a cached SKSurface that can be drawn to and whose image can be
/// captured as an immutable SKImage snapshot.
/// </summary>
public interface ICachedSKSurface : IDisposable
{
    /// <summary>
    /// Takes a snapshot of the current surface content as an immutable SKImage.
    /// </summary>
    /// <returns>An SKImage containing the current surface content.</returns>
    SKImage Snapshot();

    /// <summary>
    /// Gets the SKCanvas used for drawing on this surface.
    /// </summary>
    SKCanvas Canvas { get; }
}
