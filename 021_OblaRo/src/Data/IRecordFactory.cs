/*
 * Creates records by generic type, or as IMediaRecord from a MediaType.
 */
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.Data
{
    public interface IRecordFactory
    {
        TRecord CreateRecord<TRecord>() where TRecord : class, IRecord;
        IMediaRecord CreateRecord(MediaType mediaType);
    }
}
