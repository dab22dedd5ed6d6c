/*
 * Presents one row of an IDataRecord source as a read-only IDataObject limited to a given list of
 * DataFields. Each read finds the field by name, resolves its column once through
 * GetOrdinalFirstMatch and caches the ordinal, then reads the cell with the getter that matches
 * the field's CLR type. Every mutator throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Logging;

namespace OblaRo.Data;

using static OblaRo.Extensions.TypeExtensions;

public class DataRecordAdapter : IDataRecordAdapter
{
    public DataRecordAdapter(
        IDataRecord source,
        IReadOnlyArray<DataField> fields,
        ISerializer serializer) : this(source, fields, serializer, null)
    {
    }

    private readonly Dictionary<string, int> _fieldIndicesByName = new ();

    public DataRecordAdapter(
        IDataRecord source,
        IReadOnlyArray<DataField> fields,
        ISerializer serializer,
        string sourceFieldNamePrefix)
    {
        Source = source;
        Serializer = serializer;
        Fields = fields;
        // A non-empty prefix goes in front of every field name when finding columns; for example,
        // prefix "p_" with field "Name" reads column "p_Name".
        SourceFieldNamePrefix = sourceFieldNamePrefix;
    }

    public bool IsEquivalent(object other)
    {
        return IsEquivalent(other, Tolerance.DefaultOffset);
    }

    public bool IsEquivalent(object other, Tolerance tolerance)
    {
        // Equivalence here is reference identity only; row contents are never compared.
        return other == this;
    }

    public void Clear()
    {
        throw new InvalidOperationException();
    }

    public void Remove(string name)
    {
        throw new InvalidOperationException();
    }

    public void Set(string name, object value)
    {
        throw new InvalidOperationException();
    }

    public bool TryGet(Type type, string name, out object value)
    {
        value = null;
        
        var field = Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        if (field is null) return false;
        
        var fieldType = field.Type;
        // Fails unless a value of the field's declared type could be stored in the requested type.
        if (!type.IsAssignableFrom(fieldType)) return false;

        if (!Get(field).TryCreateInstanceAs(type, out value))
        {
            return false;
        }

        return true;
    }

    public DataValue Get(string name)
    {
        var field = Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        if (field is null)
            return DataValue.Empty;

        return Get(field);
    }

    public DataValue Get(DataField field)
    {
        try
        {
            var name = field.Name;
            if (!string.IsNullOrEmpty(SourceFieldNamePrefix))
            {
                name = SourceFieldNamePrefix + name;
            }

            // The cache is keyed by the prefixed name and never cleared, so it relies on the
            // source keeping the column order it had on the first read.
            if (!_fieldIndicesByName.TryGetValue(name, out var index))
            {
                index = this.Source.GetOrdinalFirstMatch(name);
                _fieldIndicesByName.Add(name, index);
            }
            
            if (Source.IsDBNull(index))
            {
                return DataValue.Empty;
            }

            var type = field.Type;
            if (type.IsGenericType)
            {
                // A nullable field such as int? is read with the getter for its underlying type.
                var t = Nullable.GetUnderlyingType(type);
                if (t != null)
                {
                    type = t;
                }
            }

            if (type == typeof(long) ||
                type == typeof(ulong))
            {
                // Both 64-bit kinds are read as Int64 and stored as a double. Other integer kinds
                // are read as double and truncated to int, so 3.9 becomes 3.
                return new DataValue((double)Source.GetInt64(index));
            }

            if (type.IsIntType())
            {
                return new DataValue((int)Source.GetDouble(index));
            }

            if (type.IsNumericType())
            {
                return new DataValue(Source.GetDouble(index));
            }

            if (type == typeof(bool))
            {
                return new DataValue(Source.GetBoolean(index));
            }

            if (type == typeof(string))
            {
                return new DataValue(Source.GetString(index));
            }

            // Enums and other structs are read from text. When TryCreate rejects the text, control
            // falls through the later checks and ends with DataValue.Empty.
            if (type.IsEnum || type.IsValueType)
            {
                if (DataValue.TryCreate(Source.GetString(index), out var dv))
                {
                    return dv;
                }
            }

            if (type == typeof(byte[]))
            {
                // In ADO.NET, calling GetBytes with a null buffer returns the cell's length, which
                // sizes the array for the second call.
                int length = (int)Source.GetBytes(index, 0, null, 0, 0);
                byte[] bytes = new byte[length];
                Source.GetBytes(index, 0, bytes, 0, length);
                return new DataValue(bytes);
            }

            if (typeof(ISerializable).IsAssignableFrom(type))
            {
                // ISerializable fields are stored as text, which the Serializer turns back into a
                // value.
                return Serializer.Deserialize(Source.GetString(index));
            }
        }
        catch (Exception exc)
        {
            // Any read or cast failure is logged and reported as DataValue.Empty, the same result
            // as a NULL cell or an unhandled type.
            Log.Handle(exc);
        }

        return DataValue.Empty;
    }

    public IReadOnlyArray<DataField> Fields { get; }

    public string SourceFieldNamePrefix { get; }

    public IDataRecord Source { get; }

    public ISerializer Serializer { get; }

    public bool IsReadOnly
    {
        get { return true; }
    }

    public IReadOnlyDictionary<string, DataValue> Values
    {
        // Builds a new dictionary on every access by reading all fields; ToDictionary throws when
        // two field names are identical.
        get { return Fields.ToDictionary(f => f.Name, f => Get(f)); }
    }

    DataObjectType IDataObject.Type
    {
        // Reported as untagged, so GetDeserializingType falls back to the known type passed by the
        // caller.
        get { return DataObjectType.Unknown; }
    }

    string IDataObject.SubType
    {
        get { return null; }
    }
}
