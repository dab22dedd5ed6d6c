namespace OblaRo.Models;

/// <summary>
/// The media record whose file is the source that its descendants show, such as a page or an
/// audiovisual segment.
/// </summary>
public interface IMediaSourceRecord : IMediaRecordWithFile
{
}
