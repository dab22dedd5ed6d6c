/*
 * Persists a record of a source change: which location and operation, the span of ids it covered,
 * a parent id, and who changed it and when. FillSerializableFields maps each property to a named
 * field, storing the enums as Int32. AutoId doubles as the primary key, and its setter guards how
 * a key may be replaced before raising key-change notifications.
 */
using OblaRo.Data;

namespace OblaRo.Models;

public readonly struct RecordSourceActivity
{
	public RecordSourceActivity(Int32 userId, RecordSourceOperation op, DateTime time)
	{
		UserId = userId;
		Operation = op;
		Time = time;
	}

	public Int32 UserId { get; }
	public RecordSourceOperation Operation { get; }
	public DateTime Time { get; }
}

public class RecordSourceChange : Record<RecordSourceChange>
{
	private Int32 _autoId;
	private RecordSourceLocation _source;
	private RecordSourceOperation _operation;
	private Int32 _beginId;
	private Int32 _endId;
	private Int32 _parentId;
	private Int32 _changedBy;
	private DateTime _changedOn;
	public RecordSourceChange(IDataContext dataContext)
		: base(dataContext) { }

	protected override void FillSerializableFields(IDataFields fields)
	{
		base.FillSerializableFields(fields);

		// AutoId is flagged auto-increment; Source and Operation round-trip through their integer
		// values.
		fields.ForType<RecordSourceChange>()
			.Add("AutoId", r => r.AutoId, (r, v) => r.AutoId = v, DataKeyField.IsAutoIncrement)
			.Add("Source", r => (Int32)r.Source, (r, v) => r.Source = (RecordSourceLocation)v)
			.Add("Operation", r => (Int32)r.Operation, (r, v) => r.Operation = (RecordSourceOperation)v)
			.Add("BeginId", r => r.BeginId, (r, v) => r.BeginId = v)
			.Add("EndId", r => r.EndId, (r, v) => r.EndId = v)
			.Add("ParentId", r => r.ParentId, (r, v) => r.ParentId = v)
			.Add("ChangedBy", r => r.ChangedBy, (r, v) => r.ChangedBy = v)
			.Add("ChangedOn", r => r.ChangedOn, (r, v) => r.ChangedOn = v);
	}

	public Int32 AutoId
	{
		get => _autoId;
		set
		{
			if (!Notifier.SetProperty(ref _autoId, value, out Int32 old))
				return;
			// A positive key may not be replaced by another positive one: old 5 to new 7 fails,
			// while old -1 to 7 or old 5 to 0 passes.
			Guard.IsTrue(value <= 0 || !(old > 0), "isOrWasUnset");
			// Runs only when the value really changed, because SetProperty returned false
			// otherwise.
			OnPrimaryKeyChanged(value, old);
			OnPropertyChanged(nameof(PrimaryKey));
			OnPropertyChanged(nameof(AutoId));
		}
	}

	public override sealed Int32 PrimaryKey
	{
		get => AutoId;
		set => AutoId = value;
	}
	/// <summary>
	/// Built fresh on each read from ChangedBy, Operation and ChangedOn.
	/// </summary>
	public RecordSourceActivity Activity => new RecordSourceActivity(ChangedBy, Operation, ChangedOn);

	/// <summary>
	/// Pairs BeginId and EndId as stored, with no check on their order.
	/// </summary>
	public RangeI IdRange { get => new RangeI(BeginId, EndId); }

	public RecordSourceLocation Source
	{
		get => _source;
		set => Notifier.SetProperty(ref _source, value);
	}

	public RecordSourceOperation Operation
	{
		get => _operation;
		set => Notifier.SetProperty(ref _operation, value);
	}

	public Int32 BeginId
	{
		get => _beginId;
		set => Notifier.SetProperty(ref _beginId, value);
	}

	public Int32 EndId
	{
		get => _endId;
		set => Notifier.SetProperty(ref _endId, value);
	}

	public Int32 ParentId
	{
		get => _parentId;
		set => Notifier.SetProperty(ref _parentId, value);
	}

	public Int32 ChangedBy
	{
		get => _changedBy;
		set => Notifier.SetProperty(ref _changedBy, value);
	}

	public DateTime ChangedOn
	{
		get => _changedOn;
		set => Notifier.SetProperty(ref _changedOn, value);
	}
}
