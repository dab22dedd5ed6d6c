/*
 * Audiovisual media file type, built from a path and a media context, and registered for
 * IAudiovisualFile.
 */
namespace OblaRo.Media;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IAudiovisualFile))]
public class AudiovisualFile : MediaFile<IAudiovisualMedia>, IAudiovisualFile
{
    public AudiovisualFile(string path, IMediaContext mediaContext) : base(path, mediaContext) { }
}
