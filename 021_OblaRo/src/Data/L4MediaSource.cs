using System.Data;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// The source of L4 media records: rows of the L4Media table, each created as the record class
/// of its media type.
/// </summary>
public class L4MediaSource<TRecord, TParent> : RecordSourceBase<TRecord, TParent>, IMediaRecordSource<TRecord, TParent>
    where TRecord : class, IL4Media
    where TParent : class, IL3Media
{
    public L4MediaSource(IRecordSource<TParent> parentRecordSource, IDataContext dataContext)
        : base(parentRecordSource, RecordSourceLocation.L4Media, dataContext.CreateFieldsInfo<Link>(true), dataContext)
    {
    }

    /// <summary>
    /// A source of one record class selects that media type (and, with descendants, the types below
    /// it); a source of all L4 media selects every row.
    /// </summary>
    public override IRecordFilter? GetDefaultFilter(bool includeDescendantFilters, out IReadOnlyArray<RecordSearchFilter> searchFilter)
    {
        var mediaType = MediaRecord.GetMediaType(typeof(TRecord));
        if (mediaType == MediaType.None)
        {
            searchFilter = ReadOnlyArray<RecordSearchFilter>.Empty;
            return null;
        }

        var mediaTypes = new List<MediaType> { mediaType };
        for (var child = mediaType.GetChildMediaType(); includeDescendantFilters && child != MediaType.None; child = child.GetChildMediaType())
            mediaTypes.Add(child);

        searchFilter = RecordSearchFilter.ForMediaType(mediaTypes.ToArray());
        return new MediaTypeInFilter(mediaTypes.ToArray());
    }

    /// <summary>
    /// The record is built from the row's media type column; a row of another type throws
    /// ArgumentException.
    /// </summary>
    protected override TRecord CreateRecordInstance(IDataRecord data)
    {
        var mediaType = (MediaType)data.GetInt32(FieldInfo.MediaTypeField!.Index);
        if (DataContext.CreateRecord(mediaType) is not TRecord record)
            throw new ArgumentException($"Expected media type {MediaRecord.GetMediaType(typeof(TRecord))}; Found {mediaType}.", nameof(data));

        return record;
    }
}
