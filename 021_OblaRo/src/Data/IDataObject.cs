/*
 * Defines a named-value container compared through IEquivalence: values are set, removed or
 * cleared by name and read through TryGet with a requested Type.
 */
using System.Collections.Generic;

namespace OblaRo.Data
{
    public interface IDataObject : IEquivalence
    {
        void Clear();
        void Remove(string name);
        void Set(string name, object value);

        bool TryGet(System.Type type, string name, out object value);

        IReadOnlyDictionary<string, DataValue> Values { get; }
        bool IsReadOnly { get; }
        DataObjectType Type { get; }
        string SubType { get; }
    }
}
