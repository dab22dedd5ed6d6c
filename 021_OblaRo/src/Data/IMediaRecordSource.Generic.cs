using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// The source of media records of type <typeparamref name="TRecord"/>.
/// </summary>
public interface IMediaRecordSource<out TRecord> : IMediaRecordSource, IRecordSource<TRecord>
    where TRecord : class, IMediaRecord
{
}

/// <summary>
/// The source of child media records of type <typeparamref name="TRecord"/>.
/// </summary>
public interface IMediaRecordSource<out TRecord, out TParent> : IMediaRecordSource<TRecord>, IRecordSource<TRecord, TParent>
    where TRecord : class, IChildMediaRecord
    where TParent : class, IParentMediaRecord
{
}
