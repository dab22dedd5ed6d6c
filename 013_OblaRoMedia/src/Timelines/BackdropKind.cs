namespace OblaRo.Media.Timelines;

/// <summary>How a <see cref="BackdropEffect"/> transforms what is behind it.</summary>
public enum BackdropKind
{
    /// <summary>Blurs the backdrop; the strength is the blur sigma.</summary>
    Blur,

    /// <summary>Pixelizes the backdrop; the strength is the block size in pixels.</summary>
    Pixelize
}
