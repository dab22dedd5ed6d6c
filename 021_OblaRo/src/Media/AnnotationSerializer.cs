namespace OblaRo.Media;

/// <summary>
/// The annotation serializer the media context hands out; its interface holds no members yet.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IAnnotationSerializer))]
public class AnnotationSerializer : IAnnotationSerializer
{
}
