using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo;

/// <summary>
/// Base of objects whose state is a set of data fields: they copy, clone, compare and serialize
/// through the fields that <see cref="FillSerializableFields"/> declares.
/// </summary>
/// <typeparam name="TSelf">The derived type.</typeparam>
public abstract class SerializableBase<TSelf> : ObservableObject, ISerializable, ICanCopyTo<TSelf>, ICanClone<TSelf>
    where TSelf : SerializableBase<TSelf>
{
    private readonly IDataFieldProvider _fieldProvider;

    protected SerializableBase(DataObjectType serializingType)
    {
        // Fields are built once per runtime type, from the first instance's FillSerializableFields.
        _fieldProvider = DataFieldProvider.Create(GetType(), serializingType, FillSerializableFields);
    }

    /// <summary>
    /// The fields of the object, base class fields first.
    /// </summary>
    public IReadOnlyArray<DataField> DataFields => _fieldProvider.Fields;

    DataObjectType ISerializable.Type => _fieldProvider.SerializingType;

    string ISerializable.SubType => _fieldProvider.SerializingSubType;

    /// <summary>
    /// Adds the fields of each class level; overrides call the base method first.
    /// </summary>
    protected virtual void FillSerializableFields(IDataFields fields)
    {
    }

    /// <summary>
    /// Copies every field value to <paramref name="destination"/>.
    /// </summary>
    public virtual void CopyTo(TSelf destination, bool deepCopy = false)
        => _fieldProvider.CopyValues(this, destination, deepCopy);

    /// <summary>
    /// A new instance of the same type with no values copied, or null if the type can't make one.
    /// </summary>
    public virtual TSelf? CloneEmpty()
        => (TSelf?)Activator.CreateInstance(GetType(), nonPublic: true);

    public virtual TSelf Clone(bool deepCopy = false)
    {
        var clone = CloneEmpty();
        Guard.IsNotNull(clone);
        CopyTo(clone, deepCopy);
        return clone;
    }

    object ICanClone.Clone(bool deepCopy) => Clone(deepCopy);

    /// <summary>
    /// Equivalent when the other object has the same type and every field value is equivalent.
    /// </summary>
    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (ReferenceEquals(other, this))
            return true;
        if (other is null || other.GetType() != GetType())
            return false;

        foreach (var field in DataFields)
        {
            var a = field.GetValue(this);
            var b = field.GetValue(other);
            if (Equals(a, b))
                continue;
            if (a is IEquivalence e && e.IsEquivalent(b, tolerance))
                continue;
            if (a is float fa && b is float fb && fa.IsEquivalent(fb, tolerance))
                continue;
            if (a is double da && b is double db && da.IsEquivalent(db, tolerance))
                continue;
            return false;
        }

        return true;
    }
}
