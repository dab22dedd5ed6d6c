using System.Collections;

namespace OblaRo.Data;

/// <summary>
/// One named value of an <see cref="ISerializable"/>, read and written through the owner.
/// </summary>
public abstract class DataField
{
    protected DataField(string name, Type ownerType, Type type, DataKeyField keyField)
    {
        Name = name;
        OwnerType = ownerType;
        Type = type;
        KeyField = keyField;
    }

    public string Name { get; }

    /// <summary>
    /// The type that declared the field.
    /// </summary>
    public Type OwnerType { get; }

    /// <summary>
    /// The type of the field's value.
    /// </summary>
    public Type Type { get; }

    public DataKeyField KeyField { get; }

    /// <summary>
    /// The position of the field among the fields of its owner.
    /// </summary>
    public int Index { get; internal set; }

    public bool IsPrimaryKey => KeyField == DataKeyField.PrimaryKey;

    public bool IsForeignKey => KeyField == DataKeyField.Foreign;

    /// <summary>
    /// A field without a setter; its value is an object or list that is filled in place.
    /// </summary>
    public abstract bool IsReadOnly { get; }

    public abstract object GetValue(object owner);

    /// <summary>
    /// Sets the field's value; a read-only field copies the value into its current object or list.
    /// </summary>
    public abstract void SetValue(object owner, object value);

    /// <summary>
    /// Copies the field's value from <paramref name="source"/> to <paramref name="destination"/>,
    /// cloning objects that can be cloned when <paramref name="deepCopy"/> is set.
    /// </summary>
    public void CopyValue(object source, object destination, bool deepCopy)
    {
        var value = GetValue(source);
        if (IsReadOnly)
        {
            SetValue(destination, value);
            return;
        }

        if (deepCopy && value is ICanClone clonable)
        {
            value = clonable.Clone(true);
        }

        SetValue(destination, value);
    }

    public override string ToString() => $"{OwnerType.Name}.{Name}";
}

/// <summary>
/// A field read and written through delegates on its owner type.
/// </summary>
public sealed class DataField<TOwner, TValue> : DataField, IValueProvider<TValue>
{
    private readonly Func<TOwner, TValue> _get;
    private readonly Action<TOwner, TValue>? _set;

    public DataField(string name, Func<TOwner, TValue> get, Action<TOwner, TValue>? set, DataKeyField keyField = DataKeyField.None)
        : base(name, typeof(TOwner), typeof(TValue), keyField)
    {
        _get = get;
        _set = set;
    }

    public override bool IsReadOnly => _set is null;

    public override object GetValue(object owner) => _get((TOwner)owner);

    public override void SetValue(object owner, object value)
    {
        var o = (TOwner)owner;
        if (_set is not null)
        {
            _set(o, Convert(value));
            return;
        }

        // Read-only fields hold an object or a list of their owner: the value is copied into it.
        var current = _get(o);
        if (current is null || value is null || ReferenceEquals(current, value))
            return;

        if (current is IList list && value is IEnumerable items)
        {
            var copy = items.Cast<object>().ToList();
            list.Clear();
            foreach (var item in copy)
                list.Add(item);
            return;
        }

        if (value is ICanCopyTo<TValue> copier)
        {
            copier.CopyTo(current, false);
            return;
        }

        if (value is ISerializable from && current is ISerializable to)
        {
            foreach (var field in to.DataFields)
            {
                var f = from.DataFields.FirstOrDefault(x => x.Name == field.Name);
                if (f is not null)
                    field.SetValue(to, f.GetValue(from));
            }
        }
    }

    private static TValue Convert(object value)
    {
        if (value is TValue v)
            return v;
        if (value is null)
            return default!;

        // Numbers read back from storage may come as another numeric type, enums as their number.
        var target = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
        if (target.IsEnum)
            return (TValue)Enum.ToObject(target, value);
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
            return (TValue)System.Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);

        return (TValue)value;
    }
}
