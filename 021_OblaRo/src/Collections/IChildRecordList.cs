using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// The children of a parent record, kept in display order.
/// </summary>
public interface IChildRecordList : IRecordList, IChildRecordListBase
{
}

/// <summary>
/// The children of type <typeparamref name="TChild"/> of a parent record.
/// </summary>
public interface IChildRecordList<TChild> : IChildRecordList, IRecordList<TChild>
    where TChild : class, IChildRecord
{
    /// <summary>
    /// Renumbers the children from 1 in list order and returns those whose display order changed.
    /// </summary>
    new IReadOnlyArray<TChild> ReassignDisplayOrder();
}
