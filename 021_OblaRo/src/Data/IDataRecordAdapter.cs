/*
 * Presents an IDataRecord as an IDataObject, adding its field list, source field-name prefix and
 * serializer.
 */
using System.Data;
using OblaRo.Collections;
using OblaRo.IO;

namespace OblaRo.Data
{
    public interface IDataRecordAdapter : IDataObject, IEquivalence
    {
        IReadOnlyArray<DataField> Fields { get; }
        string SourceFieldNamePrefix { get; }
        IDataRecord Source { get; }
        ISerializer Serializer { get; }
    }
}
