namespace OblaRo.Drawing;

/// <summary>
/// Base of the options that say how a <see cref="PlatformObject{TSelf}"/> is copied.
/// </summary>
public class PlatformObjectCopyOptions
{
}
