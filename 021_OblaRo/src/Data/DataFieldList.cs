using System.Runtime.CompilerServices;
using OblaRo.Collections;

namespace OblaRo.Data;

/// <summary>
/// The fields of a serializable type, in the order they were added.
/// </summary>
public class DataFieldList : IDataFields
{
    private readonly List<DataField> _fields = [];

    public int Count => _fields.Count;

    public DataFieldList.TypedFields<TOwner> ForType<TOwner>() => new(this);

    public void Add(DataField field)
    {
        // A field added again under the same name (by an override) replaces the earlier one.
        var existing = _fields.FindIndex(f => string.Equals(f.Name, field.Name, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0)
            _fields[existing] = field;
        else
            _fields.Add(field);
    }

    public IReadOnlyArray<DataField> ToReadOnly()
    {
        for (var i = 0; i < _fields.Count; i++)
            _fields[i].Index = i;
        return _fields.ToArray().AsReadOnlyArray();
    }

    /// <summary>
    /// Adds fields of one owner type.
    /// </summary>
    public readonly struct TypedFields<TOwner>
    {
        private readonly DataFieldList _list;

        internal TypedFields(DataFieldList list) => _list = list;

        public TypedFields<TOwner> Add<TValue>(string name, Func<TOwner, TValue> get, Action<TOwner, TValue> set, DataKeyField keyField = DataKeyField.None)
        {
            _list.Add(new DataField<TOwner, TValue>(name, get, set, keyField));
            return this;
        }

        /// <summary>
        /// Adds a field named after the property that <paramref name="get"/> reads.
        /// </summary>
        public TypedFields<TOwner> Add<TValue>(Func<TOwner, TValue> get, Action<TOwner, TValue> set, [CallerArgumentExpression(nameof(get))] string getExpression = "")
            => Add(NameOf(getExpression), get, set);

        /// <summary>
        /// Adds a field whose object is filled in place rather than replaced.
        /// </summary>
        public TypedFields<TOwner> Add<TValue>(string name, Func<TOwner, TValue> get)
        {
            _list.Add(new DataField<TOwner, TValue>(name, get, null));
            return this;
        }

        /// <summary>
        /// Adds a list field; the owner's list is cleared and refilled when the field is set.
        /// </summary>
        public TypedFields<TOwner> AddListField<TList>(string name, Func<TOwner, TList> get)
            where TList : class, System.Collections.IEnumerable
        {
            _list.Add(new DataField<TOwner, TList>(name, get, null));
            return this;
        }

        private static string NameOf(string getExpression)
        {
            // "r => r.Index" names the field "Index".
            var dot = getExpression.LastIndexOf('.');
            return (dot >= 0 ? getExpression[(dot + 1)..] : getExpression).Trim();
        }
    }
}
