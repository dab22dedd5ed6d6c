using OblaRo.Data;
using OblaRo.Media;

namespace OblaRo.Models
{
    /// <summary>
    /// Represents an OblaRo <see cref="AudiovisualSegment">AudiovisualSegment</see> record.
    /// </summary>
    public class AudiovisualSegment(IDataContext dataContext)
        : SegmentBase<AudiovisualSegment, SegmentAttributes, Audiovisual, Clip>(MediaType.AudiovisualSegment, dataContext);
}
