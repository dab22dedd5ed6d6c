namespace OblaRo.Collections;

using Models;
using Data;
using System.Threading.Tasks;
using OblaRo.Collections.Specialized;

/// <summary>
/// Typed record list that also offers media lookup through IFindMedia.
/// </summary>
public interface IRecordList<TRecord> : IRecordListBase<TRecord>, IObservableList<TRecord>, IRecordList, IFindMedia
	where TRecord : class, IRecord
{
	new int Count { get; } // This needs to be inherited from the IObservableList interface.

	/// <summary>
	/// Redeclared with new so that indexing through this interface reads and writes TRecord.
	/// </summary>
	new TRecord this[int index] { get; set; }

	/// <summary>
	/// Redeclared with new: the typed view of <see cref="IObservableList{T}"/>, not the IRecord
	/// view of <see cref="IRecordList"/>.
	/// </summary>
	new IReadOnlyArray<TRecord> ReadOnly { get; }

	new object SyncRoot { get; }

	new void Clear();

	new bool SetItems(IReadOnlyList<TRecord> items, CancellationToken token = default);

	new TResult? FindByPrimaryKey<TResult>(int key) where TResult : class, IRecord;

	new Task<IReadOnlyArray<TResult>> Select<TResult>(IRecordRange? range = null) where TResult : class, IRecord;
}

public interface IRecordList : IIndexedList, IReadOnlyIndexedList
{
	TResult FindByPrimaryKey<TResult>(int key) where TResult : class, IRecord;
	
	Task<IReadOnlyArray<TResult>> Select<TResult>(IRecordRange range = null) where TResult : class, IRecord;
	
	/// <summary>
	/// Hides the inherited ReadOnly member with a view typed as IRecord.
	/// </summary>
	new IReadOnlyArray<IRecord> ReadOnly { get; }
}
