/*
 * Event argument types for record notifications. Selection args carry case records only; the
 * created, updated and deleted args all derive from RecordsEventArgs, which adds the IRecordSource
 * the records came from. RecordsChangedEventArgs instead groups the three kinds of change in one
 * event.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.Models;

public class RecordSelectionEventArgs : ItemsEventArgs<ICaseRecord>
{
	public RecordSelectionEventArgs(IReadOnlyArray<ICaseRecord> items)
		: base(items) { }
}

public class RecordsEventArgs : ItemsEventArgs<IRecord>
{
	public RecordsEventArgs(IRecord item, IRecordSource source)
		: base(item)
	{
		Source = source;
	}

	public RecordsEventArgs(IReadOnlyArray<IRecord> items, IRecordSource source)
		: base(items)
	{
		Source = source;
	}

	/// <summary>
	/// The source is stored as given, with no null check.
	/// </summary>
	public IRecordSource Source { get; }
}

public class RecordsChangedEventArgs : EventArgs
{
	public RecordsChangedEventArgs(IReadOnlyArray<IRecord> created,
		IReadOnlyArray<IRecord> updated,
		IReadOnlyArray<IRecord> deleted,
		IRecordSource source)
	{
		Created = created;
		Updated = updated;
		Deleted = deleted;
		Source = source;
	}

	/// <summary>
	/// A new composite is built on every read, listing Created, then Updated, then Deleted items.
	/// </summary>
	public IReadOnlyArray<IRecord> All => new CompositeReadOnlyArray<IRecord>([Created, Updated, Deleted], true);

	public IReadOnlyArray<IRecord> Created { get; }
	public IReadOnlyArray<IRecord> Updated { get; }
	public IReadOnlyArray<IRecord> Deleted { get; }

	public IRecordSource Source { get; }
}

public class RecordsCreatedEventArgs : RecordsEventArgs
{
	public RecordsCreatedEventArgs(IReadOnlyArray<IRecord> items, IRecordSource source)
		: base(items, source) { }

	public RecordsCreatedEventArgs(IRecord item, IRecordSource source)
		: base(item, source) { }
}

public class RecordsDeletedEventArgs : RecordsEventArgs
{
	public RecordsDeletedEventArgs(IReadOnlyArray<IRecord> items, IRecordSource source)
		: base(items, source) { }

	public RecordsDeletedEventArgs(IRecord item, IRecordSource source)
		: base(item, source) { }
}

public class RecordsUpdatedEventArgs : RecordsEventArgs
{
	public RecordsUpdatedEventArgs(IReadOnlyArray<IRecord> items, IRecordSource source)
		: base(items, source) { }

	public RecordsUpdatedEventArgs(IRecord item, IRecordSource source)
		: base(item, source) { }
}
