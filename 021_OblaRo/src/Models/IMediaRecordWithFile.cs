/*
 * Media record with a file, whose Try method returns a bool together with a nullable absolute
 * path.
 */
namespace OblaRo.Models
{
    public interface IMediaRecordWithFile : IMediaRecord, IRecordWithFile
    {
        bool TryFindExistingMediaPath(out string? absolutePath);
    }
}
