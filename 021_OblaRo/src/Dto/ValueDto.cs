/*
 * Wraps a struct value so XML serialization can tell missing from present, the value-type
 * counterpart of StringDto. HasValue comes from the constructor or ReadXml, and WriteXml writes
 * nothing when it is false. Equals folds missing wrappers into null, so two missing values, or a
 * missing one and null, are equal. The static ValueDto class builds wrappers and returns null for
 * a null nullable or, on request, for false. The extensions unwrap one wrapper or an array.
 */
#region

using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;

#endregion

namespace OblaRo.Dto;

[Serializable]
public class ValueDto<T> : IXmlSerializable
    where T : struct
{
    /// <summary>
    /// Nullable although HasValue tracks presence; Value checks both before returning.
    /// </summary>
    private T? _value;

    public ValueDto()
    {
        HasValue = false;
    }

    public ValueDto(T value)
    {
        _value = value;
        HasValue = true;
    }

    /// <summary>A value given where a DTO is kept is kept as present.</summary>
    public static implicit operator ValueDto<T>(T value) => new(value);

    public bool IsNull => !HasValue;

    public bool HasValue { get; private set; }

    public T Value
    {
        get
        {
            if (!HasValue || !_value.HasValue)
            {
                Guard.Throw(new InvalidOperationException());
            }
            return _value.Value;
        }
    }

    public static bool operator ==(T? x, ValueDto<T> y) => Equals(Dto.Create(x), y);

    public static bool operator !=(T? x, ValueDto<T> y) => !Equals(Dto.Create(x), y);

    public static bool operator ==(ValueDto<T> x, T? y) => Equals(x, Dto.Create(y));

    public static bool operator !=(ValueDto<T> x, T? y) => !Equals(x, Dto.Create(y));

    public override int GetHashCode()
    {
        // Missing values hash to 0, agreeing with Equals treating all of them as equal.
        return HasValue ? _value.GetHashCode() : 0;
    }

    public override string ToString()
    {
        return HasValue ? _value.ToString() : string.Empty;
    }

    public XmlSchema GetSchema()
    {
        return null;
    }

    public void ReadXml(XmlReader reader)
    {
        if (reader.TryReadValue(out T val))
        {
            HasValue = true;
            _value = val;
            return;
        }
        HasValue = false;
        // A failed read clears any earlier value, so an instance read twice does not keep stale
        // data.
        _value = default;
    }

    public void WriteXml(XmlWriter writer)
    {
        if (HasValue)
        {
            writer.Write(Value);
        }
    }

    public static bool Equals(ValueDto<T> x, ValueDto<T> y)
    {
        if (x?.HasValue == false)
        {
            x = null;
        }

        if (y?.HasValue == false)
        {
            y = null;
        }

        if (x is null && y is null)
        {
            return true;
        }

        if (x is null || y is null)
        {
            return false;
        }

        return EqualityComparer<T>.Default.Equals(x.Value, y.Value);
    }
}

public static class ValueDto
{
    public static ValueDto<bool> Create(bool value, bool returnNullIfFalse = false)
    {
        // With returnNullIfFalse, false gives null and so no element at all; Create(false) alone
        // gives a present false.
        return returnNullIfFalse && !value ? null : new ValueDto<bool>(value);
    }

    public static ValueDto<T> Create<T>(T value)
        where T : struct
    {
        return new ValueDto<T>(value);
    }

    public static ValueDto<T> Create<T>(T? value)
        where T : struct
    {
        // A null nullable gives a null wrapper, which TryGetValue treats as missing.
        return value.HasValue ? new ValueDto<T>(value.Value) : null;
    }
}

public static class ValueDtoExtensions
{
    public static bool TryGetValue<T>(this ValueDto<T> dto, out T value)
        where T : struct
    {
        if (dto == null || !dto.HasValue)
        {
            value = default;
            return false;
        }
        value = dto.Value;
        return true;
    }

    public static bool TryGetValues<T>(this ValueDto<T>[] items, out IReadOnlyArray<T> values)
        where T : struct
    {
        values = ReadOnlyArray<T>.Empty;
        if (items is null)
        {
            return false;
        }
        if (items.Length == 0)
        {
            return true;
        }
        var temp = new List<T>(items.Length);
        foreach (var item in items)
        {
            if (item.TryGetValue(out var value))
            {
                temp.Add(value);
            }
        }
        values = temp.AsReadOnlyArray();
        // False when every item is null or missing, e.g. two missing items give an empty result;
        // an empty array returns true.
        return values.Count > 0;
    }
}
