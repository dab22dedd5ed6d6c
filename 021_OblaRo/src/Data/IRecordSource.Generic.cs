using System.Data;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// The source (table) of records of type <typeparamref name="TRecord"/>.
/// </summary>
public interface IRecordSource<out TRecord> : IRecordSource
    where TRecord : class, IRecord
{
    new TRecord CreateRecord(IDataRecord data);
}

/// <summary>
/// The source of child records of type <typeparamref name="TRecord"/> whose parents come from
/// <see cref="ParentRecordSource"/>.
/// </summary>
public interface IRecordSource<out TRecord, out TParent> : IRecordSource<TRecord>, IChildSource
    where TRecord : class, IChildRecord
    where TParent : class, IParentRecord
{
    IRecordSource<TParent> ParentRecordSource { get; }
}
