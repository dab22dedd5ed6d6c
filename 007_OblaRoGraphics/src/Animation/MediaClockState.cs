/*
 * Holds an immutable snapshot of a media clock's position, length, running flag and end flag.
 */
namespace OblaRo.Graphics.Animation;

using System;

public readonly record struct MediaClockState(
    TimeSpan? Position,
    TimeSpan? Duration,
    bool IsRunning,
    bool HasReachedEnd = false
);
