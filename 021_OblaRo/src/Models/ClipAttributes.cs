namespace OblaRo.Models;

/// <summary>
/// The attributes of a clip of an audiovisual segment.
/// </summary>
public sealed class ClipAttributes : AudiovisualAnnotationAttributes<ClipAttributes>
{
}
