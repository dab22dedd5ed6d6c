namespace OblaRo.Media;

/// <summary>
/// Reads and writes the annotations stored with media; the media context hands it out.
/// </summary>
public interface IAnnotationSerializer
{
}
