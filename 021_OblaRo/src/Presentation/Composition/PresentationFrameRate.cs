/*
 * Turns a requested frame rate into a usable one and sets that same rate on both render loop
 * hosts.
 */
using System;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Composition;

public static class PresentationFrameRate
{
    /// <summary>
    /// NaN, infinities, zero or negatives fall back to the default rate; any other value is clamped
    /// into the minimum–maximum range.
    /// </summary>
    public static float Resolve(float framesPerSecond) =>
        float.IsFinite(framesPerSecond) && framesPerSecond > 0f
            ? Math.Clamp(framesPerSecond, Constants.FramesPerSecondMinimum, Constants.FramesPerSecondMaximum)
            : Constants.FramesPerSecondDefault;

    public static void Apply(float framesPerSecond, IRenderLoopHost viewerHost, IRenderLoopHost presentationHost)
    {
        var frameRate = Resolve(framesPerSecond);
        viewerHost.TargetFrameRate = frameRate;
        presentationHost.TargetFrameRate = frameRate;
    }
}
