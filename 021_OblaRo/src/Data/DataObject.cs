/*
 * Stores a tagged bag of named values: a Type and SubType label plus DataValue entries keyed by
 * name without regard to case. Set converts raw objects into DataValue, Get and TryGet read them
 * back, with TryGet converting to a requested type, and IsEquivalent compares two bags entry by
 * entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace OblaRo.Data;

public class DataObject : IDataObject
{
    private readonly ConcurrentDictionary<string, DataValue> _values = new(StringComparer.OrdinalIgnoreCase);

    public bool IsEquivalent(object other)
    {
        return IsEquivalent(other, Tolerance.DefaultOffset);
    }

    public bool IsEquivalent(object other, Tolerance tolerance)
    {
        // Equivalence needs matching Type and SubType, equal entry counts, and, for every key
        // here, a key in the other object whose value is equivalent.
        if (other == this) return true;

        if (other is not IDataObject source) return false;

        if (source.Type != this.Type ||
            source.SubType != this.SubType)
        {
            return false;
        }

        if (_values.Count != source.Values.Count)
        {
            return false;
        }

        foreach ((string key, DataValue value) in _values)
        {
            if (source.Values.ContainsKey(key) &&
                source.Values[key].IsEquivalent(value))
            {
                continue;
            }

            return false;
        }

        return true;
    }

    public void Clear()
    {
        _values.Clear();
    }

    public void Remove(string name)
    {
        _values.TryRemove(name, out _);
    }

    public void Set(string name, object value)
    {
        // A null value deletes the entry instead of storing a null, so Get then returns
        // DataValue.Empty for that name.
        if (value is null)
        {
            Remove(name);
            return;
        }

        if (DataValue.TryCreate(value, out var dv))
        {
            _values.AddOrUpdate(name, dv, (k, v) => dv);
            return;
        }

        // Values that DataValue.TryCreate cannot convert are passed to Guard.Throw with an
        // ArgumentException, and any existing entry of that name is left untouched.
        Guard.Throw(new ArgumentException("The data value cannot be set."));
    }

    public DataValue Get(string name)
    {
        return _values.TryGetValue(name, out var value) ? value : DataValue.Empty;
    }

    public bool TryGet(Type type, string name, out object value)
    {
        value = null;

        if (!_values.TryGetValue(name, out var data))
        {
            return false;
        }

        return data.TryCreateInstanceAs(type, out value);
    }

    public IReadOnlyDictionary<string, DataValue> Values
    {
        // Hands out the live dictionary behind a read-only interface, so readers see later Set and
        // Remove calls.
        get { return _values; }
    }

    public DataObjectType Type { get; set; }

    public string SubType { get; set; }

    public bool IsReadOnly { get; set; }
}
